using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;


namespace Solredex.CC.DigitalHelper
{
    /// <summary>
    /// P2P 辅助
    /// </summary>
    public static class P2PHelper
    {
        /// <summary>
        /// 对象的 BinaryFormatter 字节
        /// </summary>
        /// <param name="value">对象</param>
        /// <returns></returns>
        public static byte[] GetBinaryFormatData(object value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, value);
                return stream.ToArray();
            }
        }
    }

    /// <summary>
    /// 数字转换
    /// </summary>
    public static class DigitalConvert
    {
        /// <summary>
        /// 转换为 int, 不能转换时返回默认值
        /// </summary>
        /// <param name="value">值</param>
        /// <param name="defaultValue">默认值</param>
        /// <returns></returns>
        public static int ToInt(object value, int defaultValue)
        {
            try
            {
                return Convert.ToInt32(value);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }
    }
}
