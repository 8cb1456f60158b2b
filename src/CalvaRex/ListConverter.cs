/*
 * Two WPF multi-value converters turn bound values into display text. Each builds a Trigger or
 * Method from the bound array and asks UtilLibrary for its description. The method converter then
 * replaces that description with the method's Name, first letter upper-cased, whenever the name is
 * non-empty. Both work one way only, since converting back throws.
 */
using CalvaRex;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Data;
using tasker;

namespace CalvaRex
{
    class triggerListConverter : IMultiValueConverter
    {
        public object Convert(object[] value,Type targetType, object parameter, CultureInfo culture)
        {
            Trigger trigger = new Trigger();
            // The binding must supply the type string first and the parameter collection second; a
            // value of any other type fails the cast.
            trigger.Type = (string)value[0];
            trigger.Parameters = (ObservableCollection<string>)value[1];

            UtilLibrary utilLibrary = new UtilLibrary();
            return utilLibrary.getTriggerDescription(trigger, "en-EN");
        }

        public object[] ConvertBack(object value, Type[] targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    class methodListConverter : IMultiValueConverter
    {
        public object Convert(object[] value, Type targetType, object parameter, CultureInfo culture)
        {
            Method method = new Method();
            method.Type = (string)value[0];
            method.Parameters = (ObservableCollection<string>)value[1];
            method.Name = (string)value[2];

            UtilLibrary utilLibrary = new UtilLibrary();
            string methodDesc = utilLibrary.getMethodDescription(method, "en-US");

            // A non-empty name overrides the generated description, so "backup" yields "Backup"; a
            // one-letter name is returned as it is.
            if(method.Name != null && method.Name != "")
            {
                if (method.Name.Length > 1)
                {
                    methodDesc = char.ToUpper(method.Name[0]) + method.Name.Substring(1);
                }
                else
                {
                    methodDesc = method.Name;
                }
            }            

            return methodDesc;
        }

        public object[] ConvertBack(object value, Type[] targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
