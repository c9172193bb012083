using System;

namespace WellaFen.EvtaZo.Business.MainApplication.Common
{
    /// <summary>
    /// 日志信息的对象类
    /// </summary>
    internal class LogInfo
    {
        /// <summary>
        /// Both templates take the fields in the order level, time, sender, message and, where
        /// present, data. Each entry ends with a blank line. Time is formatted with the current
        /// culture.
        /// </summary>
        private const string DescriptionTemplateWithData = "[{0}][{1}][{2}]{3}\r\nData Below:\r\n{4}\r\n\r\n";
        private const string DescriptionTemplate = "[{0}][{1}][{2}]{3}\r\n\r\n";
        /// <summary>
        /// 日志的等级
        /// </summary>
        public LogLevel Level { get; private set; }

        /// <summary>
        /// 记录日志的对象
        /// </summary>
        public object Sender { get; private set; }

        /// <summary>
        /// 记录日志的时间
        /// </summary>
        public DateTime Time { get; private set; }

        /// <summary>
        /// 日志的内容
        /// </summary>
        public string Message { get; private set; }


        /// <summary>
        /// 日志的数据
        /// </summary>
        public object Data { get; private set; }

        /// <summary>
        /// 创建LogInfo类的新实例
        /// </summary>
        /// <param name="level">日志的等级</param>
        /// <param name="sender">记录日志的对象</param>
        /// <param name="time">记录日志的时间</param>
        /// <param name="message">日志的内容</param>
        public LogInfo(LogLevel level, object sender, DateTime time, string message)
            : this(level, sender, time, message, null)
        {
        }

        /// <summary>
        /// 创建LogInfo类的新实例
        /// </summary>
        /// <param name="level">日志的等级</param>
        /// <param name="sender">记录日志的对象</param>
        /// <param name="time">记录日志的时间</param>
        /// <param name="message">日志的内容</param>
        /// <param name="data">日志的数据</param>
        public LogInfo(LogLevel level, object sender, DateTime time, string message, object data)
        {
            this.Level = level;
            // Keeps Sender non-null for readers of the property; it prints as "[]".
            this.Sender = sender ?? string.Empty;
            this.Time = time;
            this.Message = message;
            this.Data = data;
        }

        /// <summary>
        /// 返回表示当前对象的字符串表示
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Data selects the template; Data is written through its ToString.
            if (Data == null)
            {
                return string.Format(DescriptionTemplate, Level, Time, Sender, Message);
            }
            return string.Format(DescriptionTemplateWithData, Level, Time, Sender, Message, Data);
        }
    }
}
