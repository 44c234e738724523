/*
 * User-facing message with a title, body and info flag. CreatedOn is stamped with UTC time at
 * construction. NotifyId and NodeName are left for callers to set.
 */
using System;

namespace Lanrafen.Model.App
{
    public class Notification
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public bool IsInfo { get; set; }
        public DateTime CreatedOn { get; set; } = DateTime.UtcNow;
        public string NotifyId { get; set; }
        public string NodeName { get; set; }

        public Notification() { }
        public Notification(string title, string message, bool isInfo)
        {
            Title = title;
            Message = message;
            IsInfo = isInfo;
        }

        
    }
}
