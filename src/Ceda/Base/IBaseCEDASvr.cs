/*
 * Contract for the base-data service: the clear notification event and its topic, the subscribe
 * and unsubscribe calls, and the three request/reply queries. BaseCEDASvr.Instance is exposed
 * through this interface.
 */
using RALMETEC.Common.Model.Base;
using RALMETEC.Data.Plugin.Model.Base;
using System;

namespace RALMETEC.Data.Plugin.Ceda.Base
{
    public interface IBaseCEDASvr
    {
        event Action<ClearPo> OnClear;

        string Topic_Clear { get; }

        void SubScribe(string[] topics);
        void SubScribeWithImage(string[] topics);

        void UnSubScribePricing(string[] topics);

        BondsSearchReplyPo SearchBonds(BondsSearchRequestPo request);

        ValuationReplyPo Valuation(ValuationRequestPo request);

        FunObjectSearchReplyPo SearchFunObjects(FunObjectSearchRequestPo request);
    }
}
