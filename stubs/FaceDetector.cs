// Stands in for face detection, which no package served here does: the face is the whole picture.
using System.Drawing;

static class FaceDetector
{
    public static Rectangle? Detect(Bitmap picture)
    {
        return new Rectangle(0, 0, picture.Width, picture.Height);
    }
}
