/*
 * Converts a path, or a formula producing one, into the sheet names of that Excel workbook for a
 * binding. The value is first evaluated by parseFormula, then read with getExcelSheets. Any
 * exception leaves an empty list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using tasker;

namespace CalvaRex
{
    class excelSheetListConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            var utilLibrary = new UtilLibrary();
            var filePath = (string)value;
            var excelSheets = new List<string>();
            try
            {
                filePath = utilLibrary.parseFormula(filePath);
                // Extensions such as .xls, .xlsx and .xlsm pass because they contain ".xl", while
                // .xlsb is excluded.
                if (filePath != "" && Path.GetExtension(filePath).Contains(".xl") && (!Path.GetExtension(filePath).Contains(".xlsb")))
                {
                    excelSheets = utilLibrary.getExcelSheets(filePath);
                }
                // The placeholder entry for typing a new name is appended only when real sheets
                // were found.
                if (excelSheets.Count > 0) { excelSheets.Add("(Type new sheet name)"); }
            }
            catch (Exception)
            {
            }
            return excelSheets;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
