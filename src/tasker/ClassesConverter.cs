/*
 * Value converters for WPF bindings that turn stored task data into display values. They produce
 * trigger and action descriptions from a type string and a parameter list, the sheet names of an
 * Excel file, and a preview or hint text for a dynamic file name formula. Each Convert creates a
 * new UtilLibrary and passes the work to it, and no converter keeps state between calls. Every
 * ConvertBack throws, so any binding that uses these converters must be one-way.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace tasker
{
    //Converter to get the correct trigger type description for a trigger
    class triggerListConverter : IMultiValueConverter
    {
        /// <summary>
        /// Expects value[0] to be the trigger type string and value[1] its parameter collection, in
        /// that binding order; a value of another type makes the cast throw. The values are wrapped
        /// in a temporary Trigger only so UtilLibrary.getTriggerDescription can read them, with an
        /// empty string as its second argument.
        /// </summary>
        public object Convert(object[] value, Type targetType, object parameter, CultureInfo culture)
        {
            Trigger trigger = new Trigger();
            trigger.Type = (string) value[0];
            trigger.Parameters = (ObservableCollection<string>) value[1];
            UtilLibrary utilLibrary = new UtilLibrary();
            return utilLibrary.getTriggerDescription(trigger, "");
        }

        public object[] ConvertBack(object value, Type[] targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    //Converter to get the correct method type description for a method
    class methodListConverter : IMultiValueConverter
    {
        /// <summary>
        /// Follows the trigger converter: value[0] is the action type and value[1] its parameters,
        /// wrapped in a temporary Method so UtilLibrary.getMethodDescription can build the text.
        /// </summary>
        public object Convert(object[] value, Type targetType, object parameter, CultureInfo culture)
        {
            Method method = new Method();
            method.Type = (string) value[0];
            method.Parameters = (ObservableCollection<string>) value[1];
            UtilLibrary utilLibrary = new UtilLibrary();
            return utilLibrary.getMethodDescription(method, "");
        }

        public object[] ConvertBack(object value, Type[] targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    //Converter to get the excel sheet list for an excel file path
    class excelSheetListConverter : IValueConverter
    {
        /// <summary>
        /// The bound path goes through parseFormula first, so a formula path is resolved before its
        /// extension is checked.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            UtilLibrary utilLibrary = new UtilLibrary();

            string excelFileName = (string) value;

            List<string> sheetList = new List<string>();

            try
            {
                excelFileName = utilLibrary.parseFormula(excelFileName);

                // Only names whose extension contains .xl are read, such as .xls, .xlsx or .xlsm,
                // and .xlsb is excluded. For example, report.xlsb yields an empty list with no
                // placeholder entry.
                if ((excelFileName != "") &&
                    (Path.GetExtension(excelFileName).Contains(".xl")) &&
                    (!Path.GetExtension(excelFileName).Contains(".xlsb")))
                {
                    sheetList = utilLibrary.getExcelSheets(excelFileName);
                }

                if (sheetList.Count > 0)
                {
                    // The placeholder is added last and only when real sheets were found, so an
                    // empty result stays empty.
                    sheetList.Add("(Type new sheet name)");
                }
            }
            catch (Exception) { }

            
            // If parsing or reading throws, the exception is swallowed and the list as built so
            // far is returned. The binding then shows no sheets instead of failing.
            return sheetList;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    //Converter to display the formula result in the writeFile folder popup box
    class dynamicFileNameConverter : IValueConverter
    {
        /// <summary>
        /// Builds popup text. Input containing '=' gets a sample evaluation, and any other input
        /// gets fixed examples of the formula syntax.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string input = (string)value;


            string result;

            UtilLibrary utilLibrary = new UtilLibrary();

            if (input != "")
            {

                if (input.Contains("="))
                {
                    try
                    {
                        // An exception here becomes an empty result, so a throwing parse and an
                        // empty parse both reach the same error text below.
                        result = utilLibrary.parseFormula(input);
                    }
                    catch (Exception)
                    {
                        result = "";
                    }

                    // An empty result is taken as an unparsed formula.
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
                    // Text without '=' is not treated as a formula, so it gets the same examples
                    // as empty input.
                    result = "Example for dynamic formulas:" + "\r\n" +
                             "=\"C:\\MyFile_\" & TEXT(NOW(),\"YYYYMMDD_HHMMSS\") & \".txt\"" + "\r\n" +
                             "=\"Daily Sales Report \" & TEXT(WORKDAY(TODAY(),-1),\"YYYY-MM-DD\"";
                }
            }
            else
            {
                result = "Example for dynamic formulas:" + "\r\n" + "=\"C:\\MyFile_\" & TEXT(NOW(),\"YYYYMMDD_HHMMSS\") & \".txt\"" + "\r\n" + "=\"Daily Sales Report \" & TEXT(WORKDAY(TODAY(),-1),\"YYYY-MM-DD\"";
            }

            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }


}
