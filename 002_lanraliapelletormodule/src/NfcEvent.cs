namespace lanralia.pelletor.module
{
    /// <summary>
    /// ToString throws when data is null because it calls data.ToString().
    /// </summary>
    public class NfcEvent:EventBase
    {
        public string type;
        public string data;
        

        public override string ToString()
        {
            return "NfcEvent type:" + type + " data:" + data.ToString();
        }
    }
}
