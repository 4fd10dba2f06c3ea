namespace System {
    class GlobalizationDateTimeFormatInfo {
    }
}
