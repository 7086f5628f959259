namespace GalneTia
{
    /// <summary>
    /// The kind of an agent notification; the values are NotificationIcon's image slots.
    /// </summary>
    public enum NotificationType
    {
        None = 0,
        KnownMalware = 1,
        Powershell = 2,
        Ransomware = 3,
        UnknownMalware = 4
    }
}
