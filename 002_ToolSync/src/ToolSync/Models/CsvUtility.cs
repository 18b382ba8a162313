/*
 * Appends one line of CSV text to a file on the desktop under ToolOwner\serial number\today's
 * date\, creating the folders and the file as needed. The date uses the current culture's short
 * date format with slashes replaced by dashes so it can serve as a folder name.
 */
using System;
using System.IO;
using System.Linq;
using ToolSync.Models;

namespace ToolSync.Models
{
    public class CsvUtility
    {
        public string CsvData { get; set; }
        public static void SaveToCsv(string data, string serialNumber, string fileName)
        {
            string companyName = "ToolOwner"; // Tool owners name

            string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string date = DateTime.Now.Date.ToString("d", System.Globalization.CultureInfo.CurrentCulture);
            // Cultures that separate dates with other characters, such as dots, keep them
            // unchanged.
            date = date.Replace("/", "-");

            string relativeFolderPath = $"{companyName}\\{serialNumber}\\{date}\\";

            string folderPath = Path.Combine(desktopPath, relativeFolderPath);

            // Ensure the directory exists.
            Directory.CreateDirectory(folderPath);

            // Define the complete file path.
            string fileNameWithExtension = fileName + ".csv";
            string completeFilePath = Path.Combine(folderPath, fileNameWithExtension);

            // Check if the file exists to determine whether to write headers.
            if (!File.Exists(completeFilePath))
            {
                // Write data to the new CSV file.
                using (var writer = new StreamWriter(completeFilePath))
                {
                    // A new file receives only data itself, so any header line has to be part of
                    // data on the first call.
                    writer.WriteLine(data);
                }
            }
            else
            {
                // Append data to the existing CSV file.
                using (StreamWriter writer = File.AppendText(completeFilePath))
                {
                    writer.WriteLine(data);
                }
            }

        }
        /// <summary>
        /// Example: 100 N·m times the factor gives about 73.76 lbf·ft.
        /// </summary>
        private double ConvertToPoundFoot(double value)
        {
            // Conversion factor from Newton meters to pound foot 
            double conversionFactor = 0.73756214927727;
            return value * conversionFactor;
        }
    }
}
