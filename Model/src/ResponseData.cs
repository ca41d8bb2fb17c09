/*
 * Carries a message string and a timestamp as public fields, built empty or from both values.
 */
using System.Xml.Serialization;

namespace Model
{
    public class ResponseData
    {
        public string Msg;
        public System.DateTime Time;

        /// <summary>
        /// Leaves Msg null and Time at DateTime.MinValue.
        /// </summary>
        public ResponseData()
        {
        }

        public ResponseData(string Msg, System.DateTime Time)
        {
            this.Msg = Msg;
            this.Time = Time;
        }
    }
}
