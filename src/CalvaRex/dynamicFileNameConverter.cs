/*
 * WPF one-way converter that turns a raw output path into help text for display. Text containing
 * '=' goes through UtilLibrary.parseFormula and shows a sample result for the current time. Any
 * other text, including an empty string, yields fixed example formulas. ConvertBack is not
 * supported.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using tasker;



namespace CalvaRex
{
    class dynamicFileNameConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            var rawOutputFilePath = (string)value;
            var utilLibrary = new UtilLibrary();
            string result;
            if (rawOutputFilePath != "")
            {
                // An '=' anywhere in the text, not only a leading one, sends it down the formula
                // path.
                if (rawOutputFilePath.Contains("="))
                {
                    try
                    {
                        result = utilLibrary.parseFormula(rawOutputFilePath);
                    }
                    catch(Exception)
                    {
                        // Parse exceptions become the empty result, so both failure paths end in
                        // the same message below.
                        result = "";
                    }
                    if (result == "")
                    {
                        result = "Unable to parse formula. Please check if all brackets are closed.";
                    }
                    else
                    {
                        result = "Sample formula result for current time: " + Environment.NewLine + result;
                    }

                }
                else
                {
                    // This example text is the same as in the empty-input branch, so the two must
                    // be edited together.
                    result = "Example for dynamic formulas:\r\n=\"C:\\MyFile_\" & TEXT(NOW(),\"YYYYMMDD_HHMMSS\") & \".txt\"\r\n=\"Daily Sales Report \" & TEXT(WORKDAY(TODAY(),-1),\"YYYY-MM-DD\")";
                }
            }else
            {
                result = "Example for dynamic formulas:\r\n=\"C:\\MyFile_\" & TEXT(NOW(),\"YYYYMMDD_HHMMSS\") & \".txt\"\r\n=\"Daily Sales Report \" & TEXT(WORKDAY(TODAY(),-1),\"YYYY-MM-DD\")";
            }

            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
