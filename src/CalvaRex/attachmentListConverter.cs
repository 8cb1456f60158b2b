using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using tasker;

namespace CalvaRex
{
    /// <summary>
    /// Turns an e-mail action's attachments (Parameters[6]: entries separated by '§') into the
    /// rows of the attachments grid, one description per entry. Empty entries, such as the one in
    /// front of the first '§', give no row.
    /// </summary>
    class attachmentListConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            var utilLibrary = new UtilLibrary();
            var descriptions = new List<string>();
            var attachments = value as string;
            if (attachments != null)
            {
                foreach (string attachment in attachments.Split('§'))
                {
                    if (attachment != "")
                    {
                        descriptions.Add(utilLibrary.getAttachmentDescription(attachment));
                    }
                }
            }
            return descriptions;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
