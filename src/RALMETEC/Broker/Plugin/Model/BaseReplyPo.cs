namespace RALMETEC.Broker.Plugin.Model
{
    public class BaseReplyPo
    {
        public string Code;
        public string Msg;
        public int? IsAll;

        public bool IsSuccess()
        {
            // Only the exact code "0000" counts as success; a null Code is a failure.
            return "0000".Equals(Code);
        }
    }
}
