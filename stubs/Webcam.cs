// Stands in for the webcam: each frame is a drawn picture showing the current time.
using System;
using System.Drawing;

class Webcam
{
    public Bitmap Frame()
    {
        Bitmap frame = new Bitmap(320, 240);
        using (Graphics g = Graphics.FromImage(frame))
        {
            g.Clear(Color.SteelBlue);
            g.FillEllipse(Brushes.Bisque, 110, 50, 100, 130);
            g.DrawString(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.f"), SystemFonts.DefaultFont, Brushes.White, 8, 8);
        }
        return frame;
    }
}
