/*
 * Holds one message payload: a number with a time, set through public fields or the constructor.
 */
namespace Model
{
    public class SocketData
    {
        public int Number;
        public System.DateTime Time;

        public SocketData()
        {
        }

        public SocketData(int Number, System.DateTime Time)
        {
            this.Number = Number;
            this.Time = Time;
        }
    }
}
