/*
 * Copies style photos from disk folders into SQL Server. Folders matching a style search pattern
 * are scanned for images with fixed size suffixes, and each file created and last written on or
 * before the start date goes to one of two savers. SaveStylePhotos re-encodes the image, stores it
 * through aspx_SaveTalmetraImage and links it to a style, colour and view through aspx_saveMfstyi;
 * SaveStylePhotosInMfstyi writes only the link. Both reuse an image id already recorded for the
 * same key or make a new one, and can mirror writes to a second connection. StyleCode and
 * StartDate are set before LoadStylePhotoInDB, and an optional backup pass scans further roots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using Tiger.Entity;
using Tiger.Common;
using System.Configuration;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Data;
using System.Data.SqlClient;

namespace Updatephoto
{
    public class SaveImage
    {
        #region Local variable

        // Define the EventLog source
        protected const string c_EventSource = "Tiger.UploadPhoto";
        // Define the Log Name
        protected const string c_LogName = "Application";

        private DateTime _startdate;
        /// <summary>
        /// Default folder search pattern, used until StyleCode replaces it; it is matched against
        /// folder names directly under the configured roots.
        /// </summary>
        private string pattern = "????????00?";//普通款号
        private DataTable _keydt = null;
        /// <summary>
        /// The savers declare a local conn from EntityDB, which hides this field inside them.
        /// </summary>
        private string conn = ConfigurationManager.AppSettings["SQLConnection"].ToString();
        private string file_name = ConfigurationManager.AppSettings["filename"].ToString();
        private string start_time = string.Empty;

        /// <summary>
        /// Write-only. The value replaces the folder search pattern, and one containing "GIOCN"
        /// selects the PAK folder scan and the group-path backup pass.
        /// </summary>
        public string StyleCode
        {
            set { pattern = value; }
        }
        /// <summary>
        /// Write-only. Files whose creation or last write day is later than this day are skipped;
        /// left unset, it becomes today when the scan starts.
        /// </summary>
        public DateTime StartDate
        {
            set { _startdate = value; }
        }
        #endregion

        #region Constructors

        /// <summary>
        /// 默认构造函数
        /// </summary>
        public SaveImage()
        {
        }

        #endregion

        #region Public Function

        /// <summary>
        /// 保存成衣照片
        /// </summary>
        public void LoadStylePhotoInDB(bool backupstat,bool saveMfimge = true)
        {
            // backupstat adds a second pass over backup roots, and saveMfimge chooses between
            // storing image bytes with the link or only the link; the backup pass calls
            // SaveStylePhotos whatever saveMfimge is.
            if (_startdate.CompareTo(DateTime.MinValue) == 0)
                _startdate = DateTime.Today;
            try
            {
                string floderpath = ConfigurationManager.AppSettings["floderpath"].ToString();//本地路径
                // A missing root ends the call after one event log entry, before any folder,
                // including the backup roots, is scanned.
                if (!Directory.Exists(floderpath))
                {
                    WriteLogToEventLog(new Exception("folder not exists."));
                    return;
                }

                //支持图片格式
                List<string> searchPatterns = new List<string>();
                // Each pattern is searched separately and the results are appended in this order.
                // A file matching two patterns, such as "SEAL_0800_1000.jpg" (both
                // "*_0800_1000.jpg" and "SEAL*.jpg"), is listed and saved twice.
                searchPatterns.Add("*_0800_1000.jpg");
                searchPatterns.Add("*_0240_0800.png");
                searchPatterns.Add("*_0400_0500.jpg");
                searchPatterns.Add("*_0158_0197.jpg");
                searchPatterns.Add("*_0135_0168.jpg");
                searchPatterns.Add("*_0115_0144.jpg");
                searchPatterns.Add("*_0090_0112.jpg");
                searchPatterns.Add("*_0065_0081.jpg");
                searchPatterns.Add("*_0045_0056.jpg");

                searchPatterns.Add("*_1000_1000.jpg");
                searchPatterns.Add("*_0176_0220.jpg");
                searchPatterns.Add("*_0500_0500.jpg");
                searchPatterns.Add("SEAL*.jpg");

                // The test is case-sensitive. A pattern containing "GIOCN" switches to folders
                // named "PAK" followed by the pattern; otherwise the pattern is used as given.
                if(!pattern.Contains("GIOCN"))
                {

                //循环访问文件夹      
                string[] dirs = Directory.GetDirectories(floderpath, pattern);//获取款号内发生变化的文件夹
                for (int i = 0; i < dirs.Length; i++)
                {
                    // A new list per folder collects the files of every pattern before any of them
                    // is saved.
                    List<string> filelist = new List<string>();
                    foreach (var searchPattern in searchPatterns)
                    {
                        filelist.AddRange(Directory.GetFiles(dirs[i], searchPattern));
                    }

                    foreach (string filename2 in filelist)
                    {
                        FileInfo file = new FileInfo(filename2);
                        //获取文件创建时间和修改时间
                        if (DateTime.Compare(DateTime.Parse(file.CreationTime.ToShortDateString()), _startdate) > 0 || DateTime.Compare(DateTime.Parse(file.LastWriteTime.ToShortDateString()), _startdate) > 0)
                            continue;

                        string filepath = file.FullName;
                        string filename = file.Name;
                        string tempName = filename.Substring(0, filename.Length-4);
                        // The folder path must be at least 11 characters long, or Substring throws
                        // and the outer catch ends the whole scan.
                        string strQhslte = dirs[i].Substring(dirs[i].Length - 11, 11 );

                        // true stores the re-encoded image and the link; false only records the
                        // style link, reusing or creating the id without storing bytes.
                        if (saveMfimge)
                        {
                            SaveStylePhotos(filepath, filename);
                        }
                        else
                        {
                            SaveStylePhotosInMfstyi(filepath, filename);
                        }
                    }
                }
                }
                else
                {
                    // 因为一个款文件夹（8位）下可能有多个款（9位）（例如067477），所以增加此段循环
                    // 循环访问该文件夹
                    string[] dirs = Directory.GetDirectories(floderpath, "PAK" + pattern); //获取款号内发生变化的文件夹
                    // Each PAK folder is searched with the same size patterns and date filter as
                    // the plain branch.
                    for (int i = 0; i < dirs.Length; i++)
                    {
                        List<string> filelist = new List<string>();
                        foreach (var searchPattern in searchPatterns)
                        {
                            filelist.AddRange(Directory.GetFiles(dirs[i], searchPattern));
                        }
                        foreach (string filename2 in filelist)
                        {
                            FileInfo file = new FileInfo(filename2);
                            //获取文件创建时间和修改时间
                            if (DateTime.Compare(DateTime.Parse(file.CreationTime.ToShortDateString()), _startdate) > 0 || DateTime.Compare(DateTime.Parse(file.LastWriteTime.ToShortDateString()), _startdate) > 0)
                                continue;

                            string filepath = file.FullName;
                            string filename = file.Name;

                            if (saveMfimge)
                            {
                                SaveStylePhotos(filepath, filename);
                            }
                            else
                            {
                                SaveStylePhotosInMfstyi(filepath, filename);
                            }
                        }
                    }
                }

                // The backup pass runs after the main scan has saved its files, so a missing
                // backup root returns without touching them.
                if(backupstat)
                {
                    if(!pattern.Contains("GIOCN"))
                    {
                    string sourcepath = ConfigurationManager.AppSettings["sourcepath"].ToString();//本地路径

                    if (!Directory.Exists(sourcepath))
                    {
                        WriteLogToEventLog(new Exception("folder not exists."));
                        return;
                    }

                    //获取图片文件            
                    List<string> pictypes = new List<string>();
                    string[] dirs = Directory.GetDirectories(sourcepath, pattern);
                    // Only files whose names start with "ph" are taken, from backup folders
                    // matching the same style pattern as the main scan.
                    pictypes.Add("ph*.jpg");

                        //循环访问文件夹            
                        for (int i = 0; i < dirs.Length; i++)
                        {
                            foreach (string searchPattern in pictypes)
                            {
                                string[] filelist = Directory.GetFiles(dirs[i], searchPattern);

                                foreach (string filename2 in filelist)
                                {
                                    FileInfo file = new FileInfo(filename2);
                                    //获取文件创建时间和修改时间
                                    if (DateTime.Compare(DateTime.Parse(file.CreationTime.ToShortDateString()), _startdate) > 0 || DateTime.Compare(DateTime.Parse(file.LastWriteTime.ToShortDateString()), _startdate) > 0)
                                        continue;

                                    string filepath = file.FullName;
                                    string filename = file.Name;
                                    string tempName = filename.Substring(0, filename.Length - 4);
                                    string strQhslte = dirs[i].Substring(dirs[i].Length - 11, 11);

                                    // The full image save is made here whatever saveMfimge is.
                                    SaveStylePhotos(filepath, filename);
                                }
                            }
                        }
                    }
                    else
                    {

                        //获取图片文件
                        List<string> pictypes = new List<string>();
                        // The style pattern is not used for folder names in this branch: every
                        // "0000????" folder under the group path is visited, then every "GIOCN*"
                        // folder inside it.
                        string root = ConfigurationManager.AppSettings["grouppath"].ToString();//网络路径

                        if (!Directory.Exists(root))
                        {
                            WriteLogToEventLog(new Exception("folder not exists."));
                            return;
                        }

                        // 因为一个款文件夹（8位）下可能有多个款（9位）（例如067477），所以增加此段循环
                        // 循环访问款号文件夹   
                        string[] lastfolderpath = Directory.GetDirectories(root, "0000????");
                        pictypes.Add("pak*.jpg");
                        // Loop order is outer folder, then pattern, then GIOCN folder; with the
                        // single "pak*.jpg" pattern each GIOCN folder is visited once.
                        foreach (string foldername in lastfolderpath)
                        {
                            //循环访问该文件夹
                            string[] dirs = Directory.GetDirectories(foldername, "GIOCN*");//款号
                            foreach (string searchPattern in pictypes)
                            {
                                foreach (string dirname in dirs)
                                {
                                    string filenetpath = dirname + "\\" + "SEL";
                                    // A style folder without a SEL subfolder has no package photos.
                                    if (!Directory.Exists(filenetpath))
                                        continue;
                                    string[] filelist = Directory.GetFiles(filenetpath, searchPattern);

                                    foreach (string filename2 in filelist)
                                    {
                                        FileInfo file = new FileInfo(filename2);
                                        //获取文件创建时间和修改时间
                                        if (DateTime.Compare(DateTime.Parse(file.CreationTime.ToShortDateString()), _startdate) > 0 || DateTime.Compare(DateTime.Parse(file.LastWriteTime.ToShortDateString()), _startdate) > 0)
                                            continue;

                                        string filepath = file.FullName;
                                        string filename = file.Name;

                                        // The path holds "SEL" here, so SaveStylePhotos takes its
                                        // SEL pak branch unless the file name contains "PH".
                                        SaveStylePhotos(filepath, filename);
                                    }
                                }
                            }
                        }
                    }
                }
                }
            catch (Exception ex)
            {
                // Any exception the savers do not catch, such as a failed folder listing or date
                // parse, is logged here and ends the rest of the scan.
                WriteLogToEventLog(ex);
            }
        }
        #endregion

        #region Private Function

        /// <summary>
        /// 保存图片信息
        /// </summary>
        /// <param name="filepath">文件完整路径</param>
        /// <param name="filename">文件名</param>
        private void SaveStylePhotos(string filepath, string filename)
        {
            // Connection names are resolved on each call; SaveTigerSize and SaveGB come through
            // the same lookup and are only compared as text.
            string conn = EntityDB.GetConnString("EShopConnection");
            string fe_conn = EntityDB.GetConnString("GBConnection");
            string saveTigerSize = EntityDB.GetConnString("SaveTigerSize");
            string saveGB = EntityDB.GetConnString("SaveGB");
            try
            {
                // The image is decoded and re-encoded, so the stored bytes are not the original
                // file bytes.
                byte[] Photodata;
                // Image.FromFile keeps the file open until the image is disposed, so the using
                // blocks release it as soon as the bytes are taken.
                using (Image img = Image.FromFile(filepath))
                using (MemoryStream mStream = new MemoryStream())
                {
                    // "PNG" is searched for in the whole upper-cased path, not only the extension,
                    // so a folder whose name contains "png" makes a JPEG be re-encoded as PNG.
                    if (filepath.ToUpper().Contains("PNG"))
                    {
                        img.Save(mStream, ImageFormat.Png);
                    }
                    else
                    {
                        img.Save(mStream, ImageFormat.Jpeg);
                    }

                    // The same byte array is reused for the mirrored writes below.
                    Photodata = mStream.ToArray();
                }

                Guid mfimgeguid;
                // The test ignores case and matches "ph" anywhere in the name, so it takes
                // precedence over the pak, SEAL and size-suffix branches.
                if (filename.ToUpper().Contains("PH"))
                {
                    // A 15-character name plus its separator is 16 characters, so cutting 16 from
                    // the path leaves the folder, whose SystemFunction.Right 11 gives the style
                    // code. The view is the name without ".jpg", and the colour code is characters
                    // 7 and 8.
                    if (filename.Length == 15)
                    {
                        string styleCode = SystemFunction.Right(filepath.Substring(0, filepath.Length - 16), 11);
                        string colorCode = filename.Substring(6, 2);
                        string view = filename.Substring(0, 11);

                        // An id already linked to this style, colour and view is reused, so a
                        // rerun passes the same id to both procedures; otherwise a new id is made.
                        mfimgeguid = GetMfstyi(styleCode, colorCode, view, conn);

                        if (mfimgeguid == Guid.Empty) mfimgeguid = Guid.NewGuid();

                        SaveImageDatatoDB(mfimgeguid, 999, filename, filepath.Substring(0, filepath.Length - 16), "jpg", Photodata, conn);
                        SaveMfstyi(styleCode, colorCode, view, mfimgeguid, conn);

                        // Only the exact text "Y" mirrors both writes, with the same id and type
                        // 999, to GBConnection.
                        if (saveGB == "Y")
                        {
                            SaveImageDatatoDB(mfimgeguid, 999, filename, filepath.Substring(0, filepath.Length - 16), "jpg", Photodata, fe_conn);
                            SaveMfstyi(styleCode, colorCode, view, mfimgeguid, fe_conn);
                        }
                    }
                    else
                    {
                        // Any other length is handled as a 14-character name: cutting 15 leaves
                        // the folder, so "ph0001AB01.jpg" gives colour "AB" and view "ph0001AB01".
                        string styleCode = SystemFunction.Right(filepath.Substring(0, filepath.Length - 15), 11);
                        string colorCode = filename.Substring(6, 2);
                        string view = filename.Substring(0, 10);

                        mfimgeguid = GetMfstyi(styleCode, colorCode, view, conn);

                        if (mfimgeguid == Guid.Empty) mfimgeguid = Guid.NewGuid();

                        SaveImageDatatoDB(mfimgeguid, 999, filename, filepath.Substring(0, filepath.Length - 15), "jpg", Photodata, conn);
                        SaveMfstyi(styleCode, colorCode, view, mfimgeguid, conn);

                        if (saveGB == "Y")
                        {
                            SaveImageDatatoDB(mfimgeguid, 999, filename, filepath.Substring(0, filepath.Length - 15), "jpg", Photodata, fe_conn);
                            SaveMfstyi(styleCode, colorCode, view, mfimgeguid, fe_conn);
                        }
                    }
                }
                else
                {
                    // Pak names in any case reach here, as the file search ignores case. PAK names
                    // containing "PH" were taken above.
                    if (filename.ToLower().Contains("pak"))
                    {
                        // Contains is case-sensitive, so only an upper-case "SEL" in the path
                        // selects this branch. The sequence is the ninth name character here and
                        // the eighth in the other branch, and a name too short for it throws into
                        // the catch.
                        if (filepath.Contains("SEL"))
                        {
                            string dirpath = Path.GetDirectoryName(filepath);
                            string strQhslte = SystemFunction.Left(SystemFunction.Right(dirpath, 16),12);
                            string seqn = filename.Substring(8, 1);
                           
                            // Pak images get no style link: the id is looked up by file name and
                            // folder among type 999 rows, and the image is stored under the file's
                            // folder.
                            mfimgeguid = GetMfimge(filename, dirpath, conn);
                            if (mfimgeguid == Guid.Empty) mfimgeguid = Guid.NewGuid();
                            SaveImageDatatoDB(mfimgeguid, 999, filename, dirpath, "jpg", Photodata, conn);                            

                            if (saveGB == "Y")
                            {
                                SaveImageDatatoDB(mfimgeguid, 999, filename, dirpath, "jpg", Photodata, fe_conn);                            
                            }
                        }
                        else{
                            string dirpath = Path.GetDirectoryName(filepath);
                            string strQhslte = SystemFunction.Right(dirpath, 12);
                            string seqn = filename.Substring(7, 1);
                            
                            mfimgeguid = GetMfimge(filename, dirpath, conn);
                            if (mfimgeguid == Guid.Empty) mfimgeguid = Guid.NewGuid();
                            SaveImageDatatoDB(mfimgeguid, 999, filename, dirpath, "jpg", Photodata, conn);                            

                            if (saveGB == "Y")
                            {
                                SaveImageDatatoDB(mfimgeguid, 999, filename, dirpath, "jpg", Photodata, fe_conn);                            
                            }
                        }
                    }
                    else
                    {
                        // Case-sensitive. Cutting 22 characters from the path assumes a
                        // 21-character name plus its separator.
                        if (filename.Contains("SEAL"))
                        {                            
                            string styleCode = SystemFunction.Right(filepath.Substring(0, filepath.Length - 22), 11);
                            string colorCode = SystemFunction.Left(filename,2);
                            string view = SystemFunction.Left(filename, filename.Length - 4);
                            
                            mfimgeguid = GetMfstyi(styleCode, colorCode, view, conn);
                            if (mfimgeguid == Guid.Empty) mfimgeguid = Guid.NewGuid();                            
                            
                            if (filename.ToUpper().Contains("PNG"))
                            {
                            // The extension text follows "PNG" in the name, while the encoding
                            // followed "PNG" anywhere in the path.
                            SaveImageDatatoDB(mfimgeguid, 999, filename, filepath.Substring(0, filepath.Length - 22), "PNG", Photodata, conn);
                            }
                            else
                            {
                            SaveImageDatatoDB(mfimgeguid, 999, filename, filepath.Substring(0, filepath.Length - 22), "jpg", Photodata, conn);
                            }

                            SaveMfstyi(styleCode, colorCode, view, mfimgeguid, conn);
                            
                            // Mirroring here depends on the name containing the SaveTigerSize
                            // text, not on SaveGB, and an empty setting turns it off. The copy is
                            // stored with type 1 and extension "jpg".
                            if (saveTigerSize.Length > 0 && filename.Contains(saveTigerSize))  //三合一  SaveTigerSize 为 1000  
                            {
                            SaveImageDatatoDB(mfimgeguid, 1, filename, filepath.Substring(0, filepath.Length - 22), "jpg", Photodata, fe_conn);
                            SaveMfstyi(styleCode, colorCode, view, mfimgeguid, fe_conn);
                            }

                            // A PNG name that also contains the SaveTigerSize text is written to
                            // GBConnection twice, once as "jpg" and once as "PNG".
                            if (filename.ToUpper().Contains("PNG"))
                            {
                            SaveImageDatatoDB(mfimgeguid, 1, filename, filepath.Substring(0, filepath.Length - 22), "PNG", Photodata, fe_conn);
                            SaveMfstyi(styleCode, colorCode, view, mfimgeguid, fe_conn);
                            }
                        }
                        else
                        {                            
                            // Other names are taken as 22 characters: cutting 23 leaves the
                            // folder, so "AB123456_0800_1000.jpg" gives colour "AB" and view
                            // "AB123456_0800_1000".
                            string styleCode = SystemFunction.Right(filepath.Substring(0, filepath.Length - 23), 11);
                            string colorCode = SystemFunction.Left(filename, 2);
                            string view = SystemFunction.Left(filename, filename.Length - 4);
                            
                            mfimgeguid = GetMfstyi(styleCode, colorCode, view, conn);
                            if (mfimgeguid == Guid.Empty) mfimgeguid = Guid.NewGuid();                            
                            
                            if (filename.ToUpper().Contains("PNG"))
                            {
                            SaveImageDatatoDB(mfimgeguid, 999, filename, filepath.Substring(0, filepath.Length - 23), "PNG", Photodata, conn);
                            }
                            else
                            {
                            SaveImageDatatoDB(mfimgeguid, 999, filename, filepath.Substring(0, filepath.Length - 23), "jpg", Photodata, conn);
                            }

                            SaveMfstyi(styleCode, colorCode, view, mfimgeguid, conn);
                            
                            if (saveTigerSize.Length > 0 && filename.Contains(saveTigerSize))  //三合一  SaveTigerSize 为 1000  
                            {
                            SaveImageDatatoDB(mfimgeguid, 1, filename, filepath.Substring(0, filepath.Length - 23), "jpg", Photodata, fe_conn);
                            SaveMfstyi(styleCode, colorCode, view, mfimgeguid, fe_conn);
                            }

                            if (filename.ToUpper().Contains("PNG"))
                            {
                            SaveImageDatatoDB(mfimgeguid, 1, filename, filepath.Substring(0, filepath.Length - 23), "PNG", Photodata, fe_conn);
                            SaveMfstyi(styleCode, colorCode, view, mfimgeguid, fe_conn);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLogToEventLog(ex);
                // The error is also recorded with photoSaveLog on EShopConnection, the message
                // quote-escaped for the SQL text. If this call throws, the exception leaves the
                // method and ends the caller's scan.
                Tiger.Common.DBClient.NonQuery(String.Format("photoSaveLog '{0}',N'{1}'", SqlEscape(ex.Message), "写入数据错误"), conn);
            }
        }
        /// <summary>
        /// Follows the same branches and key derivations as SaveStylePhotos but reads no image and
        /// sends no image row. Only style links are written, and the pak branches only look up or
        /// create an id.
        /// </summary>
        private void SaveStylePhotosInMfstyi(string filepath, string filename)
        {
            string conn = EntityDB.GetConnString("EShopConnection");
            string fe_conn = EntityDB.GetConnString("GBConnection");
            string saveTigerSize = EntityDB.GetConnString("SaveTigerSize");
            string saveGB = EntityDB.GetConnString("SaveGB");
            try
            {
                Guid mfimgeguid;
                if (filename.ToUpper().Contains("PH"))
                {
                    // Same name-length rule as SaveStylePhotos: 15 characters cut 16 from the
                    // path, any other length cuts 15.
                    if (filename.Length == 15)
                    {
                        string styleCode = SystemFunction.Right(filepath.Substring(0, filepath.Length - 16), 11);
                        string colorCode = filename.Substring(6, 2);
                        string view = filename.Substring(0, 11);
                        mfimgeguid = GetMfstyi(styleCode, colorCode, view, conn);

                        if (mfimgeguid == Guid.Empty) mfimgeguid = Guid.NewGuid();

                        SaveMfstyi(styleCode, colorCode, view, mfimgeguid, conn);

                        if (saveGB == "Y")
                        {
                            SaveMfstyi(styleCode, colorCode, view, mfimgeguid, fe_conn);
                        }
                    }
                    else
                    {
                        string styleCode = SystemFunction.Right(filepath.Substring(0, filepath.Length - 15), 11);
                        string colorCode = filename.Substring(6, 2);
                        string view = filename.Substring(0, 10);
                        mfimgeguid = GetMfstyi(styleCode, colorCode, view, conn);

                        if (mfimgeguid == Guid.Empty) mfimgeguid = Guid.NewGuid();

                        SaveMfstyi(styleCode, colorCode, view, mfimgeguid, conn);

                        if (saveGB == "Y")
                        {
                            SaveMfstyi(styleCode, colorCode, view, mfimgeguid, fe_conn);
                        }
                    }
                }
                else
                {
                    if (filename.ToLower().Contains("pak"))
                    {
                        if (filepath.Contains("SEL"))
                        {
                            string dirpath = Path.GetDirectoryName(filepath);
                            string strQhslte = SystemFunction.Left(SystemFunction.Right(dirpath, 16), 12);
                            string seqn = filename.Substring(8, 1);

                            mfimgeguid = GetMfimge(filename, dirpath, conn);
                            if (mfimgeguid == Guid.Empty) mfimgeguid = Guid.NewGuid();
                        }
                        else
                        {
                            string dirpath = Path.GetDirectoryName(filepath);
                            string strQhslte = SystemFunction.Right(dirpath, 12);
                            string seqn = filename.Substring(7, 1);

                            mfimgeguid = GetMfimge(filename, dirpath, conn);
                            if (mfimgeguid == Guid.Empty) mfimgeguid = Guid.NewGuid();
                        }
                    }
                    else
                    {
                        if (filename.Contains("SEAL"))
                        {
                            string styleCode = SystemFunction.Right(filepath.Substring(0, filepath.Length - 22), 11);
                            string colorCode = SystemFunction.Left(filename, 2);
                            string view = SystemFunction.Left(filename, filename.Length - 4);

                            mfimgeguid = GetMfstyi(styleCode, colorCode, view, conn);
                            if (mfimgeguid == Guid.Empty) mfimgeguid = Guid.NewGuid();

                            SaveMfstyi(styleCode, colorCode, view, mfimgeguid, conn);

                            if (saveTigerSize.Length > 0 && filename.Contains(saveTigerSize))  //三合一  SaveTigerSize 为 1000  
                            {
                                SaveMfstyi(styleCode, colorCode, view, mfimgeguid, fe_conn);
                            }

                            // As in SaveStylePhotos, a PNG name also containing the SaveTigerSize
                            // text sends the link to GBConnection twice.
                            if (filename.ToUpper().Contains("PNG"))
                            {
                                SaveMfstyi(styleCode, colorCode, view, mfimgeguid, fe_conn);
                            }
                        }
                        else
                        {
                            string styleCode = SystemFunction.Right(filepath.Substring(0, filepath.Length - 23), 11);
                            string colorCode = SystemFunction.Left(filename, 2);
                            string view = SystemFunction.Left(filename, filename.Length - 4);

                            mfimgeguid = GetMfstyi(styleCode, colorCode, view, conn);
                            if (mfimgeguid == Guid.Empty) mfimgeguid = Guid.NewGuid();

                            SaveMfstyi(styleCode, colorCode, view, mfimgeguid, conn);

                            if (saveTigerSize.Length > 0 && filename.Contains(saveTigerSize))  //三合一  SaveTigerSize 为 1000  
                            {
                                SaveMfstyi(styleCode, colorCode, view, mfimgeguid, fe_conn);
                            }

                            if (filename.ToUpper().Contains("PNG"))
                            {
                                SaveMfstyi(styleCode, colorCode, view, mfimgeguid, fe_conn);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLogToEventLog(ex);
                // Logged the same way as in SaveStylePhotos, including the photoSaveLog call on
                // EShopConnection.
                Tiger.Common.DBClient.NonQuery(String.Format("photoSaveLog '{0}',N'{1}'", SqlEscape(ex.Message), "写入数据错误"), conn);
            }
        }
        /// <summary>
        /// The name is sent as VarChar(50), and a longer name is cut by the parameter size. The path
        /// is sent whole, up to 255 characters, as GetMfimge looks it up.
        /// </summary>
        private void SaveImageDatatoDB(Guid imageID, int type, string fileName, string filePath, string ext,
            byte[] data, string conn)
        {
            // No exception is caught here, so an error returns to the calling saver's catch, and
            // the writes after it for that file are not made.
            SqlParameter[] parameters ={
								  new SqlParameter("@pnId", System.Data.SqlDbType.UniqueIdentifier),
								  new SqlParameter("@pcType", System.Data.SqlDbType.Int),
								  new SqlParameter("@pcName", System.Data.SqlDbType.VarChar,50),
								  new SqlParameter("@pcPath", System.Data.SqlDbType.VarChar,255),
								  new SqlParameter("@pcExtd", System.Data.SqlDbType.VarChar,5),
								  new SqlParameter("@pcPhotoData",System.Data.SqlDbType.Image)
                                  };
            parameters[0].Value = imageID;
            parameters[1].Value = type;
            parameters[2].Value = fileName;
            parameters[3].Value = filePath==null?string.Empty:filePath;
            parameters[4].Value = ext;
            parameters[5].Value = data;

            // type is 999 for main-connection writes and for SaveGB mirrors, and 1 for the
            // SaveTigerSize and PNG mirrors.
            Tiger.Common.DBClient.NonQuery("aspx_SaveTalmetraImage", parameters, conn);
        }
        /// <summary>
        /// 保存Mfstyi
        /// </summary>
        /// <param name="styleCode"></param>
        /// <param name="colorCode"></param>
        /// <param name="view"></param>
        private void SaveMfstyi(string styleCode, string colorCode, string view, Guid imageID, string conn)
        {
            // The Char and VarChar parameters get no size, so SqlClient sizes them from each
            // value.
            SqlParameter[] parameters ={
                                      new SqlParameter("@pcstyl", System.Data.SqlDbType.Char),
                                      new SqlParameter("@pccolr", System.Data.SqlDbType.Char),
                                      new SqlParameter("@pcView", System.Data.SqlDbType.VarChar),
                                      new SqlParameter("@imgeId", System.Data.SqlDbType.UniqueIdentifier)
                                  };
            parameters[0].Value = styleCode;
            parameters[1].Value = colorCode;
            parameters[2].Value = view;
            parameters[3].Value = imageID;
            Tiger.Common.DBClient.NonQuery("aspx_saveMfstyi", parameters, conn);
        }

        /// <summary>
        /// 获取Mfstyi图片唯一值
        /// </summary>
        /// <param name="styleCode"></param>
        /// <param name="colorCode"></param>
        /// <param name="view"></param>
        private Guid GetMfstyi(string styleCode, string colorCode, string view, string con)
        {
            Guid mfstyiGuid = System.Guid.Empty;
            // Values are quote-escaped before being spliced into the query. The first matching
            // row's simage gives the id; with no row the result stays Guid.Empty, which callers
            // replace with a new id.
            DataSet ds = Tiger.Common.DBClient.GetDBData("select * from mfstyi where sistyl='" + SqlEscape(styleCode) + "' and sicolr='" + SqlEscape(colorCode) + "' and siview='" + SqlEscape(view) + "'", con);
            if (ds != null && ds.Tables[0].Rows.Count > 0)
            {
                // A null or non-GUID simage makes the Guid constructor throw, and the calling
                // saver's catch logs it.
                mfstyiGuid = new Guid(ds.Tables[0].Rows[0]["simage"].ToString());
            }
            return mfstyiGuid;
        }

        /// <summary>
        /// 获取Mfimge唯一值
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="filepath"></param>
        /// <param name="con"></param>
        /// <returns></returns>
        private Guid GetMfimge(string filename, string filepath, string con)
        {
            Guid mfimgeguid = System.Guid.Empty;
            // The folder is compared as a whole string, so only a row whose impath equals this
            // folder exactly is found.
            DataSet ds = Tiger.Common.DBClient.GetDBData("select * from mfimge where imname='" + SqlEscape(filename) + "' and impath='" + SqlEscape(filepath) + "' and imtype=999" , con);
            if (ds != null && ds.Tables[0].Rows.Count > 0)
            {
                mfimgeguid = new Guid(ds.Tables[0].Rows[0]["imiden"].ToString());
            }
            return mfimgeguid;
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string SqlEscape(string value)
        {
            // Doubling each single quote keeps the value inside its quoted SQL literal, so "a'b"
            // becomes "a''b"; null stays null.
            return value == null ? null : value.Replace("'", "''");
        }
        #endregion

        #region Define Log methods
        /// <summary>
        /// Virtual, so a derived class can log under another source or log name.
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
            // The empty catch keeps an error raised while logging out of the savers' catch blocks,
            // so their photoSaveLog call still runs after a failed event log write.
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
