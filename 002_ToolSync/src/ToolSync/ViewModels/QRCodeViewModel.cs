/*
 * Builds a compact text encoding of a tightening preset, renders it as a QR bitmap for display,
 * and prints that bitmap with a readable summary of the preset underneath. The constructor does
 * all the work once: it encodes the preset, turns the text into a PNG-backed BitmapImage stored in
 * QRCodeImage, wires the print command and records the preset. Printing later reads QRCodeImage,
 * QRCodeSize and SelectedPreset. The image is never regenerated, so changing SelectedPreset or
 * QRCodeSize alters only the printout, not the encoded code.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ToolSync.Commands;
using ToolSync.Models;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using QRCoder;
using System.Windows.Controls;

namespace ToolSync.ViewModels
{
    public class QRCodeViewModel : INotifyPropertyChanged
    {
        public ICommand PrintQRCodeCommand { get; }

        private Preset _selectedPreset;
        /// <summary>
        /// Source of the printed caption only; the encoded QR text came from the constructor
        /// argument.
        /// </summary>
        public Preset SelectedPreset
        {
            get => _selectedPreset;
            set
            {
                if (Equals(_selectedPreset, value)) return;
                _selectedPreset = value;
                OnPropertyChanged(nameof(SelectedPreset));
            }
        }

        private BitmapImage _qrCodeImage;
        public BitmapImage QRCodeImage
        {
            get => _qrCodeImage;
            set
            {
                if (Equals(_qrCodeImage, value)) return;
                _qrCodeImage = value;
                OnPropertyChanged(nameof(QRCodeImage));
                // Also raises a change notification named QRCode, so anything bound under that
                // name is told as well.
                OnPropertyChanged("QRCode");
            }
        }

        public int QRCodeSize
        {
            get => _qrCodeSize;
            set
            {
                if (_qrCodeSize == value) return;
                _qrCodeSize = value;
                OnPropertyChanged(nameof(QRCodeSize));
            }
        }

        /// <summary>
        /// Edge length of the printed QR square and the base for the caption font; 300 gives a 300
        /// by 300 image and a font size of 20.
        /// </summary>
        private int _qrCodeSize = 300; // Default size in pixels

        /// <summary>
        /// SelectedPreset is assigned last; it only has to be set before the print command runs,
        /// since nothing else reads it.
        /// </summary>
        public QRCodeViewModel(Preset preset)
        {
            var qrCodeValue = GenerateQRCodeValue(preset);
            GenerateQRCode(qrCodeValue);
            // The lambda reads QRCodeImage when executed, not when created, so whatever image the
            // property holds at that moment is printed.
            PrintQRCodeCommand = new RelayCommand(() => PrintQRCode(QRCodeImage));
            SelectedPreset = preset;
        }

        /// <summary>
        /// Concatenates fixed prefixes and zero-padded fields. Example: name A, mode Torque, torque
        /// 10 to 50, N⋅m, count 1, CW, lock mode 0, target 30 gives
        /// PRESET:991800A:99190000100005020100:992800030, which reads as name, mode 0, 00010,
        /// 00050, unit 2, count 010, direction 0, then 9928 with 00030.
        /// </summary>
        private string GenerateQRCodeValue(Preset preset)
        {
            var qrCodeValue = new StringBuilder();

            // PRESET Name
            qrCodeValue.Append("PRESET:");
            qrCodeValue.Append($"991800{preset.Name}:");

            // PRESET Mode
            qrCodeValue.Append("9919");
            var mode = preset.Mode.ToString();
            var units = preset.TorqueUnits.ToString();
            // Mode digits: Torque 0, Angle 1, Torque then Angle 2, Torque and Angle 3; any
            // other text falls back to 0.
            switch (mode)
            {
                case "Torque":
                    qrCodeValue.Append('0');
                    break;
                case "Angle":
                    qrCodeValue.Append('1');
                    break;
                case "Torque and Angle":
                    qrCodeValue.Append('3');
                    break;
                case "Torque then Angle":
                    qrCodeValue.Append('2');
                    break;
                default:
                    qrCodeValue.Append('0');
                    break;
            }

            // Torque Range
            var minTorqueStr = preset.MinTorque.ToString();
            // PadLeft only widens and never truncates: 25 becomes 00025, but a value already six
            // characters long stays six, lengthening the string.
            minTorqueStr = minTorqueStr.PadLeft(5, '0');
            qrCodeValue.Append(minTorqueStr);
            var maxTorqueStr = preset.MaxTorque.ToString();
            maxTorqueStr = maxTorqueStr.PadLeft(5, '0');
            qrCodeValue.Append(maxTorqueStr);

            // Torque Units
            switch (units)
            {
                // Unit digit: N⋅m 2, ft⋅lbs and lbf⋅ft both 0, kgf⋅m 4; unmatched text gets 2, the
                // same as N⋅m.
                case "N⋅m":
                    qrCodeValue.Append('2');
                    break;
                case "ft⋅lbs":
                    qrCodeValue.Append('0');
                    break;
                case "lbf⋅ft":
                    qrCodeValue.Append('0');
                    break;
                case "kgf⋅m":
                    qrCodeValue.Append('4');
                    break;
                default:
                    qrCodeValue.Append('2');
                    break;
            }

            // Run Count
            var multi = preset.Count.ToString();
            // Count 3 becomes 03 and then 030; a count of 100 or more yields four or more
            // characters.
            multi = multi.PadLeft(2, '0');
            qrCodeValue.Append(multi + '0'); // Appends a 0 to fit the protocol

            // Direction
            var direction = preset.Direction.ToString();
            var lmode = preset.LockMode;
            // Lock mode 0 maps CW, CCW, Both to 0, 1, 2; any other lock mode shifts them to 3, 4,
            // 5. Unknown direction text takes the CW code of its group.
            switch (lmode)
            {
                case 0:
                    switch (direction)
                    {
                        case "CW":
                            qrCodeValue.Append('0');
                            break;
                        case "CCW":
                            qrCodeValue.Append('1');
                            break;
                        case "Both":
                            qrCodeValue.Append('2');
                            break;
                        default:
                            qrCodeValue.Append('0');
                            break;
                    }

                    break;
                default:
                    switch (direction)
                    {
                        case "CW":
                            qrCodeValue.Append('3');
                            break;
                        case "CCW":
                            qrCodeValue.Append('4');
                            break;
                        case "Both":
                            qrCodeValue.Append('5');
                            break;
                        default:
                            qrCodeValue.Append('3');
                            break;
                    }

                    break;
            }

            //Target Torque
            qrCodeValue.Append(':');
            // Only the exact mode Torque encodes TargetTorque; every other mode, including
            // unrecognised ones that got mode digit 0, encodes SnugTorque in the same five-digit
            // field.
            string TorqueValue;
            if (mode == "Torque")
            {
                TorqueValue = preset.TargetTorque.ToString();
            }
            else 
            {
                TorqueValue = preset.SnugTorque.ToString();
            }
            TorqueValue = TorqueValue.PadLeft(5, '0');
            qrCodeValue.Append($"9928{TorqueValue}");

            //Angle Parameters
            if (mode != "Torque")
            {
                // Each angle is padded to three digits, so min 5, max 90 and target 45 give
                // 9920005090045.
                qrCodeValue.Append(":9920");

                var min = preset.MinAngle.ToString();
                min = min.PadLeft(3, '0');
                qrCodeValue.Append(min);

                var max = preset.MaxAngle.ToString();
                max = max.PadLeft(3, '0');
                qrCodeValue.Append(max);

                var target = preset.TargetAngle.ToString();
                target = target.PadLeft(3, '0');
                qrCodeValue.Append(target);
            }

            // Convert the StringBuilder to a string
            return qrCodeValue.ToString();
        }

        private void GenerateQRCode(string qrCodeValue)
        {
            // Generate the QR code using QRCoder
            var qrCodeGenerator = new QRCodeGenerator();
            // Error-correction level Q; GetGraphic(20) draws each module 20 pixels wide, so the
            // bitmap grows with the length of the encoded text.
            var qrCodeData = qrCodeGenerator.CreateQrCode(qrCodeValue, QRCodeGenerator.ECCLevel.Q);
            var qrCode = new QRCode(qrCodeData);
            using (Bitmap qrCodeBitmap = qrCode.GetGraphic(20))
            {
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    qrCodeBitmap.Save(memoryStream, ImageFormat.Png);
                    // Save leaves the stream at its end; rewinding lets BitmapImage read the PNG
                    // from the first byte.
                    memoryStream.Position = 0;

                    // Set the image source
                    var qrCodeImage = new BitmapImage();
                    qrCodeImage.BeginInit();
                    qrCodeImage.StreamSource = memoryStream;
                    // OnLoad makes EndInit decode the whole stream at once, which lets the image
                    // remain usable after the MemoryStream is disposed at the end of the using
                    // block.
                    qrCodeImage.CacheOption = BitmapCacheOption.OnLoad;
                    qrCodeImage.EndInit();

                    QRCodeImage = qrCodeImage;
                }
            }
        }

        /// <summary>
        /// Does nothing if the dialog is cancelled. Otherwise it draws the given image as a
        /// QRCodeSize square at the top-left, centres the caption built from SelectedPreset beneath
        /// it, and sends that one visual to the chosen printer.
        /// </summary>
        private void PrintQRCode(BitmapImage qrCodeImage)
        {
            // Create a print dialog
            var printDialog = new PrintDialog();

            // Calculate the size of the print area
            double actualWidth = QRCodeSize;
            double actualHeight = QRCodeSize;

            // Show the print dialog
            if (printDialog.ShowDialog() == true)
            {
                // Create a drawing visual to render the QR code
                var drawingVisual = new DrawingVisual();
                using (var drawingContext = drawingVisual.RenderOpen())
                {
                    drawingContext.DrawImage(qrCodeImage, new Rect(0, 0, actualWidth, actualHeight));

                    // Get the regular description of the preset
                    var preset = SelectedPreset;
                    var presetDescription = GetPresetDescription(preset);

                    // Get the font size and create the font
                    var fontSize = QRCodeSize / 15;
                    // Requires Application.Current.MainWindow to exist; the pixels-per-DIP value
                    // lets the text be measured for the current display.
                    var dpi = VisualTreeHelper.GetDpi(Application.Current.MainWindow).PixelsPerDip;

                    // Create the formatted text
                    var formattedText = new FormattedText(
                        presetDescription,
                        System.Globalization.CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight,
                        new Typeface("Arial"),
                        fontSize,
                        System.Windows.Media.Brushes.Black,
                        dpi);

                    // Calculate the centered position
                    var qrCodeCenterX = actualWidth / 2;
                    // Centres the caption on the QR width: with size 300 and a caption 120 wide, x
                    // = 150 - 60 = 90, and y starts at 300 + 10 = 310.
                    var textCenterX = qrCodeCenterX - (formattedText.Width / 2);
                    var textStartY = actualHeight + 10; // Adjust the vertical position as needed

                    // Draw the regular description below the QR code
                    drawingContext.DrawText(formattedText, new System.Windows.Point(textCenterX, textStartY));
                }

                // Print the visual
                printDialog.PrintVisual(drawingVisual, "QR Code");
            }
        }

        /// <summary>
        /// Each AppendLine also carries an extra newline, so entries are separated by blank lines.
        /// Torque mode shows the target torque; any other mode shows snug torque and the target
        /// angle with its units.
        /// </summary>
        private string GetPresetDescription(Preset preset)
        {
            var sb = new StringBuilder();

            // Add the important preset information in a user-friendly manner
            sb.AppendLine($"Preset Name: {preset.Name}\n");
            if (preset.Mode == "Torque")
            {
                sb.AppendLine($"Torque Target: {preset.TargetTorque}\n");
            }
            else
            {
                sb.AppendLine($"Snug Torque: {preset.SnugTorque}\n");
                sb.AppendLine($"Angle: {preset.TargetAngle} {preset.AngleUnits}\n");
            }
            

            return sb.ToString();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
