/*
 * Plain data holder with public fields for a notification's target, message, title, link and icon
 * number.
 */
namespace RenderBoss
{
    public class NotificationInfo
    {
        public string target;
        public string message;
        public string title;
        public string link;
        public int icon;
    }
}
