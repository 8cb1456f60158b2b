using Microsoft.Win32;
using Microsoft.Office.Interop.Excel;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit;
using MimeKit;
using System;
using ADODB;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Windows;
using OfficeOpenXml;
using ExcelDataReader;
using Ionic.Zip;
using Microsoft.Office.Interop.Outlook;
using System.Security;
using System.Management;
using Exception = System.Exception;
using MessageBox = System.Windows.Forms.MessageBox;
using RegistryKey = Microsoft.Win32.RegistryKey;
using Task = System.Threading.Tasks.Task;
using Excel = Microsoft.Office.Interop.Excel;
using Window = System.Windows.Window;
using Microsoft.AnalysisServices.AdomdClient;
using Microsoft.AnalysisServices;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;
using Renci.SshNet;
using System.Timers;
using System.Windows.Controls;

namespace tasker
{
    public partial class MethodLibary
    {
    }
}
