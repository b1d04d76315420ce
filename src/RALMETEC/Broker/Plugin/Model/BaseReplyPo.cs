namespace RALMETEC.Broker.Plugin.Model
{
    public class BaseReplyPo
    {
        public string Code;
        public string Msg;
        public int? IsAll;

        public bool IsSuccess()
        {
            // Only the exact code "0000" counts as success; a null Code throws here rather than
            // returning false.
            return Code.Equals("0000");
        }
    }
}
