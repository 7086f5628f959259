/*
 * Maps a notification type to an embedded image by using the enum's numeric value as an index into
 * a fixed image table.
 */
using System;
using System.Drawing;

namespace GalneTia
{
    public class NotificationIcon
    {
        NotificationIcon() { }

        public static Image Get(NotificationType type)
        {
            int index = Convert.ToInt32(type);

            // A negative value or one past the table's end returns null instead of throwing, and
            // so does value 0, whose slot is empty.
            if (0 <= index && index < NotificationIcon.NotificationIcons.Length)
            {
                return NotificationIcon.NotificationIcons[index];
            }

            return null;
        }

        private static Image[] NotificationIcons = new Image[]
        {
            null,
            Properties.Resources.known_malware_icon,
            Properties.Resources.powershell_icon,
            Properties.Resources.ransomware_icon,
            Properties.Resources.unknown_malware_icon
        };
    }
}
