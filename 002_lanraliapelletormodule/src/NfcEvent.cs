namespace lanralia.pelletor.module
{
    /// <summary>
    /// ToString prints an unset data as empty.
    /// </summary>
    public class NfcEvent:EventBase
    {
        public string type;
        public string data;
        

        public override string ToString()
        {
            return "NfcEvent type:" + type + " data:" + data;
        }
    }
}
