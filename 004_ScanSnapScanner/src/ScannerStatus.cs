namespace ScanSnapScanner
{
    public enum ScannerStatus
    {
        Idle,
        Scanning,
        Error
    }
}
