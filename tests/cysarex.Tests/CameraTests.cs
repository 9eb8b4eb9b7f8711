/*
 * Opens the camera dialog with Run while a second thread waits for the window to show and then
 * clicks or closes it. Shooting has to return a JPEG as base64, and closing without a shot returns
 * code 0 and the no-picture message.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

public class CameraTests : TestBase
{
    // Opens the camera dialog as the page does, and acts on it from another thread once shown.
    private static JObject Open(Action<Form> act)
    {
        Exception error = null;
        var user = new Thread(() =>
        {
            try
            {
                Form form = null;
                WaitFor(() => (form = Shown()) != null, 10, "the camera window");
                // Invoke runs the action on the thread that owns the form. An exception there
                // reaches this thread, is stored in error, and is checked after Join.
                form.Invoke(new Action(() => act(form)));
            }
            catch (Exception e)
            {
                error = e;
            }
        });
        user.Start();
        JObject answer = Run("Camera", "Open");
        user.Join();
        Assert.Null(error);
        return answer;
    }

    private static Form Shown()
    {
        try
        {
            // OpenForms can change while it is being enumerated, which throws
            // InvalidOperationException. Returning null just makes WaitFor poll again.
            return Application.OpenForms.OfType<Equipment.Camera>().FirstOrDefault(f => f.IsHandleCreated && f.Visible);
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    [Fact]
    public void ShootReturnsAJpegAndClosingReturnsNone()
    {
        JObject shot = Open(f => f.Controls.OfType<Button>().Single(b => b.Text == "拍照").PerformClick());
        Assert.Equal(1, (int)shot["code"]);
        // Decoded JPEG data starts with the bytes FF D8.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, Convert.FromBase64String((string)shot["msg"]).Take(2));

        JObject closed = Open(f => f.Close());
        Assert.Equal(0, (int)closed["code"]);
        Assert.Equal("未获取到图片", (string)closed["msg"]);
    }
}
