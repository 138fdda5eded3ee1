namespace calbeTia
{
    public class ClsPackage
    {
        public string id { get; set; }
        public string server { get; set; }
        public string timestamp { get; set; }

        public string action { get; set; }  // "notify", "quote", "eval", "order"
        public string status { get; set; }  // "running"
        public int position { 
            get {
                StgBase stg = Global.workStrategy;
                return stg?.總口數 ?? 0; 
            }
        }
        public decimal capital { get; set; }


        public string messsage { get; set; }
        public double value { get; set; }
        public QuoteEntry? qe { get; set; }
    }
}
