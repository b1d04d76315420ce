/*
 * Contract for the three CRM queries; each takes the same request parameter type and returns its
 * reply body or null.
 */
using RALMETEC.Data.Plugin.Model.CRM;

namespace RALMETEC.Data.Plugin.Ceda.CRM
{
    public interface ICRMCEDASvr
    {
        BrokerSearchReplyPo SearchBroker(CRMRequestParamPo requestParam);
       
        CrmInstReply SearchCRMinst(CRMRequestParamPo request);


        CrmContactReply SearchCRMcontact(CRMRequestParamPo request);
    }
}
