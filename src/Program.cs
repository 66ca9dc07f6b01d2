using System;
using System.Globalization;

namespace Updatephoto
{
    /// <summary>
    /// The start: "beforeafter" saves the before/after photos; otherwise
    /// [backupstat [saveMfimge [styleCode [startDate]]]] loads the style photos.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "beforeafter")
            {
                new SaveBeforeAfterImage().LoadStylePhotoInDB();
                return;
            }

            SaveImage saveImage = new SaveImage();
            if (args.Length > 2)
                saveImage.StyleCode = args[2];
            if (args.Length > 3)
                saveImage.StartDate = DateTime.ParseExact(args[3], "yyyy-MM-dd", CultureInfo.InvariantCulture);
            saveImage.LoadStylePhotoInDB(args.Length > 0 && bool.Parse(args[0]), args.Length < 2 || bool.Parse(args[1]));
        }
    }
}
