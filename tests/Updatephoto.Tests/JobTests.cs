using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using SqlServerStandIn;
using Tiger.Common;
using Tiger.Entity;
using Xunit;

namespace Updatephoto.Tests
{
    /// <summary>
    /// Each job run as Program runs it, against the SQL Server stand-in, in a fresh working folder that
    /// holds the photos, backup and group folders named by the tests' App.config.
    /// </summary>
    public class JobTests
    {
        static readonly string EShop = EntityDB.GetConnString("EShopConnection");
        static readonly string GB = EntityDB.GetConnString("GBConnection");
        /// <summary>
        /// One line per image and mapping pair; ordering by imname keeps the expected arrays in a
        /// fixed order.
        /// </summary>
        const string Joined = "SELECT i.imname, i.imtype, i.impath, i.imextd, s.sistyl, s.sicolr, s.siview FROM mfimge i JOIN mfstyi s ON s.simage = i.imiden ORDER BY i.imname";

        static JobTests()
        {
            string schema = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql");
            // Static field initializers have already read the connection strings; from here on
            // "photos", "data" and "eventlog" resolve inside this fresh folder.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            // Must be set before the event source is created, so the Mono event log is stored
            // under this run's folder.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.GetFullPath("eventlog"));
            // Registered as on an installed machine, so that the Application log exists before the tests read it.
            EventLog.CreateEventSource("Tiger.UploadPhoto", "Application");
            // Expects a DataSource of the form "host,port"; without a comma, index 1 throws. Both
            // connections reach this one server, and the database name in each login picks its
            // file.
            new SqlServer(schema, "data").Start(int.Parse(new SqlConnectionStringBuilder(EShop).DataSource.Split(',')[1]));
        }

        public JobTests()
        {
            foreach (string folder in new[] { "photos", "backup", "group" })
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
                Directory.CreateDirectory(folder);
            }
            foreach (string conn in new[] { EShop, GB })
                DBClient.NonQuery("DELETE FROM mfimge; DELETE FROM mfstyi; DELETE FROM BeforeAfterPackage; DELETE FROM BeforeAfterPicture; DELETE FROM PhotoLog", conn);
        }

        [Fact]
        public void PhotoImportStoresImagesMappingsAndGBCopies()
        {
            // The returned full folder path is the impath the tests expect. Ordering by imname
            // puts the 0240 PNG ahead of the 0800 JPEG.
            string folder = Photo("photos/12345678001/01_front_0800_1000.jpg", ImageFormat.Jpeg);
            Photo("photos/12345678001/01_front_0240_0800.png", ImageFormat.Png);

            Program.Main(new string[0]);

            Assert.Equal(new[] {
                "01_front_0240_0800.png|999|" + folder + "|PNG|12345678001|01|01_front_0240_0800",
                "01_front_0800_1000.jpg|999|" + folder + "|jpg|12345678001|01|01_front_0800_1000" }, Rows(Joined, EShop));
            Assert.Equal(new[] {
                "01_front_0240_0800.png|1|" + folder + "|PNG|12345678001|01|01_front_0240_0800",
                "01_front_0800_1000.jpg|1|" + folder + "|jpg|12345678001|01|01_front_0800_1000" }, Rows(Joined, GB));
            DataRowCollection data = DBClient.GetDBData("SELECT imdata FROM mfimge ORDER BY imname", EShop).Tables[0].Rows;
            // 0x89 0x50 opens a PNG file and 0xFF 0xD8 a JPEG file, so row 0 (the PNG) and row 1
            // (the JPEG) hold the actual drawn image bytes.
            Assert.Equal(new byte[] { 0x89, 0x50 }, ((byte[])data[0][0]).Take(2));
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, ((byte[])data[1][0]).Take(2));
        }

        [Fact]
        public void MappingOnlyImportStoresNoImage()
        {
            Photo("photos/12345678001/01_front_0800_1000.jpg", ImageFormat.Jpeg);

            // Per Program, the two arguments set backupstat and saveMfimge to false, so mappings
            // must appear in both databases with no image rows.
            Program.Main(new[] { "false", "false" });

            Assert.Empty(Rows("SELECT imname FROM mfimge", EShop));
            Assert.Equal(new[] { "12345678001|01|01_front_0800_1000" }, Rows("SELECT sistyl, sicolr, siview FROM mfstyi", EShop));
            Assert.Equal(new[] { "12345678001|01|01_front_0800_1000" }, Rows("SELECT sistyl, sicolr, siview FROM mfstyi", GB));
        }

        [Fact]
        public void BackupImportStoresPhFiles()
        {
            string folder = Photo("backup/12345678003/ph12345601.jpg", ImageFormat.Jpeg);

            // With only one argument, Program passes true for saveMfimge, since args.Length < 2.
            Program.Main(new[] { "true" });

            string[] expected = { "ph12345601.jpg|999|" + folder + "|jpg|12345678003|56|ph12345601" };
            Assert.Equal(expected, Rows(Joined, EShop));
            Assert.Equal(expected, Rows(Joined, GB));
        }

        [Fact]
        public void PackageImportStoresPakFilesWithoutMapping()
        {
            string pak = Photo("photos/PAKGIOCN123/pak1_0800_1000.jpg", ImageFormat.Jpeg);
            string group = Photo("group/00001234/GIOCN123/SEL/pak12345_1.jpg", ImageFormat.Jpeg);
            Directory.CreateDirectory("group/00001234/GIOCN000");
            // The log count taken before the run must be unchanged afterwards, so the empty
            // GIOCN000 folder must not produce an entry.
            int logged = Entries().Length;

            Program.Main(new[] { "true", "true", "GIOCN*" });

            Assert.Equal(logged, Entries().Length);

            // "pak12345_1.jpg" sorts first because '2' (0x32) comes before '_' (0x5F).
            Assert.Equal(new[] { "pak12345_1.jpg|999|" + group, "pak1_0800_1000.jpg|999|" + pak },
                Rows("SELECT imname, imtype, impath FROM mfimge ORDER BY imname", EShop));
            Assert.Empty(Rows("SELECT sistyl FROM mfstyi", EShop));
        }

        [Fact]
        public void BeforeAfterPhotosAreSavedOnce()
        {
            DBClient.NonQuery("INSERT INTO BeforeAfterPackage VALUES ('12345', 'P1', '0f8fad5b-d9cb-469f-a165-70867728950e', '2026-12-01 08:00:00', '7c9e6679-7425-40de-944b-e07fc1f90ae7', 'Kitchen')", EShop);
            Photo("photos/pak12345/pak1_1.jpg", ImageFormat.Jpeg);
            // The first run sees only pak1_1; the second adds pak1_2; the third must add nothing,
            // which leaves exactly two rows.
            Program.Main(new[] { "beforeafter" });
            Photo("photos/pak12345/pak1_2.jpg", ImageFormat.Jpeg);

            Program.Main(new[] { "beforeafter" });
            Program.Main(new[] { "beforeafter" });

            Assert.Equal(new[] { "12345|pak1?12345|1|Kitchen", "12345|pak1?12345|2|Kitchen" },
                Rows("SELECT pptxnt, ppname, ppseqn, pptitl FROM BeforeAfterPicture ORDER BY ppseqn", EShop));
        }

        [Fact]
        public void FailedPhotoSaveIsLoggedToProcedureAndEventLog()
        {
            // A text file with a .jpg name, which cannot be decoded as an image.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory("photos/12345678001").FullName, "01_front_0800_1000.jpg"), "not an image");

            Program.Main(new string[0]);

            DataRow log = DBClient.GetDBData("SELECT lgmesg, lgkind FROM PhotoLog", EShop).Tables[0].Rows.Cast<DataRow>().Single();
            Assert.Equal("写入数据错误", log["lgkind"]);
            // The event log entry only has to begin with the message stored in PhotoLog.
            Assert.Contains(Entries(), message => message.StartsWith(log["lgmesg"].ToString()));
            Assert.Empty(Rows("SELECT imname FROM mfimge", EShop));
        }

        [Fact]
        public void StartDateTakesFilesOfThatDayAndBefore()
        {
            Photo("photos/12345678001/01_front_0800_1000.jpg", ImageFormat.Jpeg);

            // "????????00?" matches folder 12345678001. With yesterday as the start date, the
            // photo written today is left out; with today, it is taken.
            Program.Main(new[] { "false", "true", "????????00?", DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd") });
            Assert.Empty(Rows("SELECT imname FROM mfimge", EShop));

            Program.Main(new[] { "false", "true", "????????00?", DateTime.Today.ToString("yyyy-MM-dd") });
            Assert.Equal(new[] { "01_front_0800_1000.jpg" }, Rows("SELECT imname FROM mfimge", EShop));
        }

        [Fact]
        public void StyleCodeThatMatchesNoFolderStoresNothing()
        {
            Photo("photos/12345678001/01_front_0800_1000.jpg", ImageFormat.Jpeg);

            Program.Main(new[] { "false", "true", "12345678002" });

            Assert.Empty(Rows("SELECT imname FROM mfimge", EShop));
            Assert.Empty(Rows("SELECT sistyl FROM mfstyi", EShop));
        }

        [Fact]
        public void MissingPhotoFolderIsLogged()
        {
            Directory.Delete("photos", true);
            // Counts earlier entries, because the event log keeps the entries of every test in the
            // run.
            int before = Entries().Count(message => message.StartsWith("folder not exists."));

            Program.Main(new string[0]);

            Assert.Equal(before + 1, Entries().Count(message => message.StartsWith("folder not exists.")));
        }

        [Fact]
        public void SealPhotoKeepsItsStyleFolderAsPath()
        {
            string folder = Photo("photos/12345678001/SEAL01_front_1000.jpg", ImageFormat.Jpeg);

            Program.Main(new string[0]);

            Assert.Equal(new[] { "SEAL01_front_1000.jpg|999|" + folder + "|jpg|12345678001|SE|SEAL01_front_1000" }, Rows(Joined, EShop));
            Assert.Equal(new[] { "SEAL01_front_1000.jpg|1|" + folder + "|jpg|12345678001|SE|SEAL01_front_1000" }, Rows(Joined, GB));
        }

        /// <summary>
        /// Draws a small image at that path and returns the full path of its folder.
        /// </summary>
        static string Photo(string path, ImageFormat format)
        {
            // Creates the folder first; the format argument sets the encoding, so each file's
            // bytes match its extension.
            string folder = Directory.CreateDirectory(Path.GetDirectoryName(path)).FullName;
            using (Bitmap bitmap = new Bitmap(4, 4))
                bitmap.Save(path, format);
            return folder;
        }

        static string[] Rows(string sql, string conn)
        {
            // Reads only the first result set and joins each row's values with "|", which is the
            // form every expected string above uses.
            return DBClient.GetDBData(sql, conn).Tables[0].Rows.Cast<DataRow>().Select(row => string.Join("|", row.ItemArray)).ToArray();
        }

        static string[] Entries()
        {
            // Keeps only entries from the source registered in the static constructor.
            return new EventLog("Application").Entries.Cast<EventLogEntry>().Where(entry => entry.Source == "Tiger.UploadPhoto").Select(entry => entry.Message).ToArray();
        }
    }
}
