/*
 * Sends a payment QR to whichever customer display the qr_display_type setting selects, and clears
 * it again. Value 1 is a serial display driven by text lines, 2 an HTTP service given a rendered
 * GIF, 3 a serial device fed binary frames, and 4 a serial device fed bracketed text commands.
 * Helper.Show and Helper.Hide are the entry points. Each serial class is a lazily created
 * singleton that opens the port named by qr_display_com on first use and keeps it open. Failures
 * are logged rather than thrown, so a missing display never stops the caller.
 */
using QRCoder;
using System;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.VeldeDex
{
    public static class Helper
    {
        /// <summary>
        /// Any setting other than 1 to 4, including the default 0, makes this a no-op.
        /// </summary>
        public static void Hide()
        {
            if (Properties.Settings.Default.qr_display_type == 1)
            {
                try
                {
                    // First access opens the port; if that throws, the singleton stays null, so
                    // the next Hide or Show tries again.
                    Display.Instance.Clear();
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(ex.ToString());
                    PluginContext.Operations.AddWarningMessage("Telemetron: невозможно подключиться к дисплею", "AlsarenSbpQR");
                }
            }
            if (Properties.Settings.Default.qr_display_type == 2)
            {
                CustomerQr.Hide();
            }

            if (Properties.Settings.Default.qr_display_type == 3)
            {
                try
                {
                    Mertech.Instance.Clear();
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(ex.ToString());
                    PluginContext.Operations.AddWarningMessage("Mertech: невозможно подключиться к дисплею", "AlsarenSbpQR");
                }
            }

            if (Properties.Settings.Default.qr_display_type == 4)
            {
                try
                {
                    // Clear removes the code and Off follows it; both catch and log their own
                    // errors, so the catch below only sees a failure to open the port.
                    Qr3.Instance.Clear();
                    Qr3.Instance.Off();
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(ex.ToString());
                    PluginContext.Operations.AddWarningMessage("Mertech: невозможно подключиться к дисплею", "AlsarenSbpQR");
                }
            }
        }

        /// <summary>
        /// Unlike Hide, errors here are only logged and no warning is shown; sum is used only by
        /// the HTTP display (type 2).
        /// </summary>
        public static void Show(string qr, decimal sum)
        {
            try
            {
                if (Properties.Settings.Default.qr_display_type == 1)
                {
                    Display.Instance.SendQr(qr);
                }
                if (Properties.Settings.Default.qr_display_type == 2)
                {
                    // Error correction level Q at 20 pixels per module; the bitmap is saved as GIF
                    // because CustomerQr sends it as a data:image/gif URI.
                    using var qrCodeData = new QRCodeGenerator().CreateQrCode(qr, QRCodeGenerator.ECCLevel.Q);
                    using var qrCode = new QRCode(qrCodeData);
                    using var qrBitmap = qrCode.GetGraphic(20);
                    using var stream = new MemoryStream();
                    qrBitmap.Save(stream, ImageFormat.Gif);
                    var buffer = stream.ToArray();
                    CustomerQr.Show("СБП", sum, buffer);
                }
                if (Properties.Settings.Default.qr_display_type == 3)
                {
                    Mertech.Instance.SendQr(qr);
                }
                if (Properties.Settings.Default.qr_display_type == 4)
                {
                    Qr3.Instance.SendQr(qr);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }
    }

    public class Display
    {
        SerialPort sp;
        private static Display _instance;

        /// <summary>
        /// Opens the port at 2400 baud and starts a background task that logs every line the device
        /// sends for as long as the process runs; that reader also drains the input that Send waits
        /// on.
        /// </summary>
        private Display(string com)
        {
            sp = new SerialPort(com);
            sp.BaudRate = 2400;
            sp.Open();
            Task.Run(() =>
            {
                while (true)
                {
                    PluginContext.Log.Info("Com read: " + sp.ReadLine());
                }
            });
        }
        public static Display Instance
        {
            get
            {
                // Created on first access from qr_display_com; if the constructor throws,
                // _instance stays null and the next access tries again. Qr3 and Mertech follow the
                // same pattern.
                if (_instance == null)
                {
                    _instance = new Display(Properties.Settings.Default.qr_display_com);
                }
                return _instance;
            }
        }

        private void Send(string command)
        {
            // Waits in 100 ms steps until the reader task has consumed pending input, so a command
            // is not written while the device is still replying; it keeps waiting as long as
            // unread bytes remain.
            while (sp.BytesToRead > 0)
            {
                System.Threading.Thread.Sleep(100);
            }
            PluginContext.Log.Info("Com write: " + command);
            // Each command is one newline-terminated text line, e.g. SendQr("abc") writes
            // "qr=abc\n".
            sp.Write(command + "\n");
        }

        public void SendQr(string qr)
        {
            Send("qr=" + qr);
        }

        public void Clear()
        {
            // The command already ends in a newline and Send appends another, so two newlines
            // follow "img=".
            Send("img=\n");
        }
    }

    public class Qr3
    {
        SerialPort sp;
        private static Qr3 _instance;

        /// <summary>
        /// Opens the port at 9600 baud with 8 data bits and 4096-byte buffers and, like Display,
        /// logs incoming lines from a background task.
        /// </summary>
        private Qr3(string com)
        {
            sp = new SerialPort(com);
            sp.BaudRate = 9600;
            sp.DataBits = 8;
            sp.ReadBufferSize = 4096;
            sp.WriteBufferSize = 4096;
            sp.Open();

            Task.Run(() =>
            {
                while (true)
                {
                    PluginContext.Log.Info("Com read: " + sp.ReadLine());
                }
            });
        }
        public static Qr3 Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Qr3(Properties.Settings.Default.qr_display_com);
                }
                return _instance;
            }
        }

        /// <summary>
        /// Logs the command as text, then writes the bytes and flushes the underlying stream.
        /// </summary>
        private void Send(byte[] command)
        {
            PluginContext.Log.Info(Encoding.UTF8.GetString(command));
            sp.Write(command, 0, command.Length);
            sp.BaseStream.Flush();
        }

        public void SendQr(string qr)
        {
            try
            {
                // Example: qr "abc" becomes the UTF-8 bytes of "[QR]abc\r\n"; the public methods
                // catch and log their own errors, so callers never see a write failure.
                Send(Encoding.UTF8.GetBytes("[QR]" + qr + "\r\n"));
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        public void Version()
        {
            try
            {
                // Any reply to this command appears only in the reader task's log.
                Send(Encoding.UTF8.GetBytes("[V]\r\n"));
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }
        public void Clear()
        {
            try
            {
                Send(Encoding.UTF8.GetBytes("[CQ]\r\n"));
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }
        public void Off()
        {
            try
            {
                Send(Encoding.UTF8.GetBytes("[OFF]\r\n"));
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }
    }

    public class Mertech
    {
        SerialPort sp;
        private static Mertech _instance;

        /// <summary>
        /// 115200 baud with a 200 ms read timeout; no reader task is started, and nothing in this
        /// class reads from the port.
        /// </summary>
        private Mertech(string com)
        {
            sp = new SerialPort(com);
            sp.BaudRate = 115200;
            sp.DataBits = 8;
            sp.ReadBufferSize = 4096;
            sp.WriteBufferSize = 4096;
            sp.ReadTimeout = 200;
            sp.Open();
        }
        public static Mertech Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Mertech(Properties.Settings.Default.qr_display_com);
                }
                return _instance;
            }
        }

        private void Send(byte[] command)
        {
            sp.Write(command, 0, command.Length);
            sp.BaseStream.Flush();
        }

        public void SendQr(string qr)
        {
            try
            {
                // Wraps the UTF-8 bytes of the QR text between a fixed three-byte header and a
                // fixed three-byte trailer, with two length bytes after the header; the second is
                // the low byte of the length, so a 300-byte payload gives 300 & 0xFF = 44.
                var qrBytes = Encoding.UTF8.GetBytes(qr);
                var qrInByte = new System.Collections.Generic.List<byte>();
                qrInByte.Add(0x02);
                qrInByte.Add(0xf2);
                qrInByte.Add(0x02);
                qrInByte.Add((byte)(qrBytes.Length >> 31));
                qrInByte.Add((byte)(qrBytes.Length & 0xFF));
                qrInByte.AddRange(qrBytes);
                qrInByte.Add(0x02);
                qrInByte.Add(0xf2);
                qrInByte.Add(0x03);
                Send(qrInByte.ToArray());
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }
        public void Clear()
        {
            try
            {
                var frame = new byte[] { 0x02, 0xf0, 0x03, 0x43, 0x4c, 0x53, 0x03 };
                Send(frame);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }
    }

    public static class CustomerQr
    {
        /// <summary>
        /// Posts JSON {Name, Data: {Text, Sum, HideAdvertise, File}} to customer_qr_url plus
        /// "/api/qr/show"; Name comes from customer_qr_type, and File is the image as a base64 data
        /// URI.
        /// </summary>
        public static void Show(string text, decimal sum, byte[] qr)
        {
            try
            {
                var request = Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    Name = Properties.Settings.Default.customer_qr_type,
                    Data = new
                    {
                        Text = text,
                        Sum = sum,
                        HideAdvertise = Properties.Settings.Default.hideAdvertise,
                        File = "data:image/gif;base64," + Convert.ToBase64String(qr)
                    }
                });
                PluginContext.Log.Info(request);
                // UploadString posts the body, and the UTF-8 encoding set here applies to the JSON
                // text.
                using (WebClient wc = new WebClient { Encoding = Encoding.UTF8, Headers = { { "Content-Type", "application/json" } } })
                {
                    wc.UploadString(Properties.Settings.Default.customer_qr_url + "/api/qr/show"
                         , request);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }
        /// <summary>
        /// Sends the same Name with an empty Data object to "/api/qr/hide"; errors are logged and
        /// swallowed.
        /// </summary>
        public static void Hide()
        {
            try
            {
                var request = Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    Name = Properties.Settings.Default.customer_qr_type,
                    Data = new { }
                });
                PluginContext.Log.Info(request);
                using (WebClient wc = new WebClient { Headers = { { "Content-Type", "application/json" } } })
                {
                    wc.UploadString(Properties.Settings.Default.customer_qr_url + "/api/qr/hide", request);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }
    }
}
