/*
 * Opens the camera dialog modally and returns the captured image, or an error message with flag 0
 * when no image comes back.
 */
using System.Windows.Forms;
using cysarex.Service;
using Equipment;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Controller
{
    class Camera
    {
        /// <summary>
        /// 打开摄像头
        /// </summary>
        /// <param name="data">json参数</param>
        public string Open(string data)
        {
            Equipment.Camera camera = new Equipment.Camera();
            string img = null;
            // ShowDialog blocks this call until the dialog closes.
            if (camera.ShowDialog() == DialogResult.OK)
                img = camera.image;
            return Fun.re_str(img!=null ? img : "未获取到图片", img!=null ?  1 : 0);
        }
    }
}
