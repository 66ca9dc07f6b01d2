/*
 * Reads package rows and already stored pictures from the aspx_LoadBeforeAfterPhoto procedure,
 * then looks in the configured local folder for each package's subfolder and its pak1*.jpg files.
 * A file whose package, name and sequence match a stored picture row is skipped. Every other file
 * leads to one aspx_SaveBeforeAfterPhoto call carrying the package row's author, date, type and
 * title. Errors go to the Windows Application event log: an error inside one save does not stop
 * the scan, while one elsewhere ends it.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Drawing.Imaging;
using Tiger.Entity;
using Tiger.Common;

namespace Updatephoto
{
    public class SaveBeforeAfterImage
    {
        #region Local variable

        // Define the EventLog source
        protected const string c_EventSource = "Tiger.UploadBeforeAfterPhoto";
        // Define the Log Name
        protected const string c_LogName = "Application";

        private DateTime _startdate;
        private string file_name = ConfigurationManager.AppSettings["filename"].ToString();
        private string start_time = string.Empty;
        /// <summary>
        /// Folder names are this prefix plus the package id, so package 12345 is looked for in
        /// folder "pak12345".
        /// </summary>
        private string prefix = "pak";
        /// <summary>
        /// _keydt holds one row per package to scan and _picdt the pictures already stored. Both
        /// are set only when the procedure returns exactly two tables, and as fields they keep
        /// earlier results across calls.
        /// </summary>
        private DataTable _keydt = null;
        private DataTable _picdt = null;
        private string conn = ConfigurationManager.AppSettings["SQLConnection"].ToString();

        #endregion

        #region Constructors

        /// <summary>
        /// 默认构造函数
        /// </summary>
        public SaveBeforeAfterImage()
        {
        }

        #endregion

        #region Public Function

        /// <summary>
        /// 保存案例图
        /// </summary>
        public void LoadStylePhotoInDB()
        {
            if (_startdate.CompareTo(DateTime.MinValue) == 0)
                _startdate = DateTime.Today;
            try
            {
                string proc = "aspx_LoadBeforeAfterPhoto";
                DataSet ds = Tiger.Common.DBClient.GetDBData(proc,conn);
                // With any other table count both fields keep their previous values; on a first
                // call _keydt stays null, and the row loop throws into the catch below, which logs
                // it.
                if (ds.Tables.Count == 2)
                {
                    //数据行
                    _keydt = ds.Tables[0];
                    //案例图
                    _picdt = ds.Tables[1];
                }

                string fileFolder = ConfigurationManager.AppSettings["floderpath"].ToString();//本地路径
                // A missing root folder is logged and no package is scanned.
                if (!Directory.Exists(fileFolder))
                {
                    WriteLogToEventLog(new Exception("folder not exists."));
                    return;
                }

                string folderpath = string.Empty;

                foreach (DataRow r in _keydt.Rows)
                {
                    string phtxnt = r["phtxnt"].ToString();
                    string phtpps = r["phtpps"].ToString();
                    string tpathr = r["tpathr"].ToString();
                    // The date is parsed from its string form in the current culture; a value that
                    // does not parse throws out of every loop into the catch below, so later
                    // packages are not scanned.
                    DateTime tpcdat = DateTime.Parse(r["tpcdat"].ToString());
                    string tptype = r["tptype"].ToString();
                    string tptopi = r["tptopi"].ToString();

                    folderpath = prefix + phtxnt;

                    // The name is used as a search pattern with no wildcard added, so it finds the
                    // subfolder directly under the root named after the package; no match gives an
                    // empty array and the package is passed over.
                    string[] dirs = Directory.GetDirectories(fileFolder, folderpath);

                    foreach (string dir in dirs)
                    {
                        string[] fileEntries = Directory.GetFiles(dir, "pak1*.jpg");
                        foreach (string fileName in fileEntries)
                        {
                            FileInfo file = new FileInfo(fileName);
                            string filepath = file.FullName;
                            string filename = file.Name;

                            // With no stored pictures, no lookup is made and every matching file
                            // is saved.
                            if (_picdt != null && _picdt.Rows.Count > 0)
                            {
                                // The lookup key is the first four characters of the file name,
                                // then "?", then the last five characters of the folder path, with
                                // the sequence number. For example, file "pak1_2.jpg" in folder
                                // "...\pak12345" gives "pak1?12345" and sequence "2".
                                string nameprefix = filename.Substring(0, 4);
                                string foldersuffix = dir.Substring(dir.Length - 5, 5);
                                string picname = nameprefix + "?" + foldersuffix;

                                // The package id, picture name and sequence are spliced into the
                                // filter text unescaped, so a single quote in any of them makes
                                // Select throw and ends the whole scan.
                                DataRow[] pic_rs = _picdt.Select("pptxnt='" + phtxnt + "' and ppname ='" + picname + "' and Convert(ppseqn, 'System.String') ='" + filename.Substring(5, 1) + "'");
                                // A match means the picture is already stored, so no second row is
                                // sent for it.
                                if (pic_rs != null && pic_rs.Length > 0)
                                {
                                    continue;
                                }
                            }
                            // Only one character is taken, so only sequences 0 to 9 can be told
                            // apart; a non-digit fails inside SavePhotos, where it is logged and
                            // the scan goes on.
                            string seqn = filename.Substring(5, 1);
                            SavePhotos(phtxnt, seqn, tpathr, tpcdat, tptype, tptopi);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception not caught in SavePhotos is logged here and ends the scan for all
                // remaining packages.
                WriteLogToEventLog(ex);
            }
        }

        #endregion

        #region Private Function

        /// <summary>
        /// 保存案例图信息
        /// </summary>
        private void SavePhotos(
            string packageid,
            string seqn,
            string authorid,
            DateTime createdate,
            string type,
            string title)
        {
            // authorid and type must be GUID strings and seqn an integer string; a value in the
            // wrong form throws while the parameters are filled, the catch logs it, and nothing is
            // sent for that file.
            try
            {
                SqlParameter[] parameters = new SqlParameter[]{
                    new SqlParameter("@pcpack",SqlDbType.Char),
                    new SqlParameter("@pnseqn",SqlDbType.Int),
                    new SqlParameter("@pcauth",SqlDbType.UniqueIdentifier),
                    new SqlParameter("@pdcrdt",SqlDbType.SmallDateTime),
                    new SqlParameter("@pctype",SqlDbType.UniqueIdentifier),
                    new SqlParameter("@pctitl",SqlDbType.NVarChar)
                };
                parameters[0].Value = packageid;
                parameters[1].Value = int.Parse(seqn);
                parameters[2].Value = new Guid(authorid);
                parameters[3].Value = createdate;
                parameters[4].Value = new Guid(type);
                parameters[5].Value = title;

                Tiger.Common.DBClient.NonQuery("aspx_SaveBeforeAfterPhoto", parameters);
            }
            catch (Exception ex)
            {
                WriteLogToEventLog(ex);
            }
        }

       
        #endregion

        #region Define Log methods
        /// <summary>
        /// Virtual, so a derived class can log under another source or log name; WriteLogToEventLog
        /// reads both through these properties.
        /// </summary>
        protected virtual string EventSource
        {
            get { return c_EventSource; }
        }
        protected virtual string LogName
        {
            get { return c_LogName; }
        }

        /// <summary>
        /// 写应用程序日志
        /// </summary>
        /// <param name="ex"></param>
        private void WriteLogToEventLog(Exception ex)
        {
            // The empty catch keeps an error raised while logging from reaching the scan that
            // called it.
            try
            {
                string Message = ex.Message + "\n\n" + ex.Source + "\n\n" + ex.StackTrace;


                // On the first failure the source does not exist yet, so it is registered before the
                // message is written. Registering a source needs administrative rights.
                if (EventLog.SourceExists(EventSource))
                {
                    using (EventLog Log = new EventLog(LogName))
                    {
                        Log.Source = EventSource;
                        Log.WriteEntry(Message, EventLogEntryType.Error);
                    }
                }
                else
                {
                    EventLog.CreateEventSource(EventSource, LogName);
                    EventLog.WriteEntry(EventSource, Message, EventLogEntryType.Error);
                }

            }
            catch
            {
            }
        }
        #endregion
    }
}
