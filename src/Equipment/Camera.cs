/*
 * Shows live webcam frames in a dialog: a Windows Forms timer refreshes the picture box every 100
 * ms. The button saves whichever frame is showing as a Base64 JPEG in image, sets DialogResult to
 * OK and closes the form.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace Equipment
{
    /// <summary>
    /// 摄像头拍照窗口
    /// </summary>
    class Camera : Form
    {
        /// <summary>
        /// 拍到的图片（JPEG，Base64），未拍照为null
        /// </summary>
        public string image;

        private readonly Webcam webcam = new Webcam();
        private readonly PictureBox picture = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom };
        /// <summary>
        /// A Windows Forms timer, so Tick runs on the UI thread and can set picture.Image directly.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 100 };

        public Camera()
        {
            Text = "摄像头";
            ClientSize = new Size(320, 280);
            StartPosition = FormStartPosition.CenterScreen;
            Button shoot = new Button { Text = "拍照", Dock = DockStyle.Bottom, Height = 40 };
            shoot.Click += Shoot;
            Controls.Add(picture);
            Controls.Add(shoot);
            timer.Tick += (sender, e) => ShowFrame();
            ShowFrame();
            timer.Start();
        }

        private void ShowFrame()
        {
            // The old frame is disposed only after the picture box holds the new one, so a
            // disposed image is never painted.
            Image old = picture.Image;
            picture.Image = webcam.Frame();
            if (old != null)
                old.Dispose();
        }

        private void Shoot(object sender, EventArgs e)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // Encodes the frame on screen at the moment of the click, not a fresh capture.
                picture.Image.Save(stream, ImageFormat.Jpeg);
                image = Convert.ToBase64String(stream.ToArray());
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Stopping here keeps Tick from pulling frames once the form is closed.
            timer.Stop();
            base.OnFormClosed(e);
        }
    }
}
