using System.Timers;
using cysarex.Service;
using Newtonsoft.Json.Linq;

namespace Controller
{
    /// <summary>
    /// LED 显示屏
    /// </summary>
    class Led
    {
        /// <summary>
        /// LED 配置 {isLed, ip, ContentSwitchTime}
        /// </summary>
        public JObject config = Fun.JsonO(DB.GetConfig("Led"));

        /// <summary>
        /// 分隔符：下一项从新的一行开始
        /// </summary>
        public string Space()
        {
            return LedBoard.NewLine;
        }

        /// <summary>
        /// 发送显示内容
        /// </summary>
        public void SendContent(string content)
        {
            new LedBoard(config["ip"].ToString()).Send(content);
        }

        /// <summary>
        /// 显示在场人数统计
        /// </summary>
        public void CensusDate(object sender, ElapsedEventArgs e)
        {
            string content = "";
            foreach (JObject item in Logic.CensusDate())
            {
                content += (content == "" ? "" : Space()) + item["position"] + ":" + item["number"];
            }
            SendContent(content);
        }
    }
}
