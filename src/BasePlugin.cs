/*
 * When the LoadConfig.LoadBond switch is on, bond dictionaries keyed two ways and fund objectives
 * are taken from the DataHandler singleton and registered under fixed names. The plugin then
 * listens on the CEDA clear topic and relays accepted clear messages to the application before the
 * base load runs.
 */
using RALMETEC.Common.Model.Base;
using RALMETEC.Common.Utils;
using RALMETEC.Data.Plugin.Ceda.Base;
using RALMETEC.Data.Plugin.Handler;
using RALMETEC.Frame.Plugin;
using RALMETEC.Frame.Utils;

namespace RALMETEC.Data.Plugin
{
    public class BasePlugin : AbstractPlugin
    {
        /// <summary>
        /// Default tag 4, which the Tag setter can overwrite at run time.
        /// </summary>
        private int _tag = 4;
        public override int Tag
        {
            get => _tag;
            set => _tag = value;
        }

        public override int PluginKey => 2;
        public override string PluginName => "基础数据插件";
        public override string Description => "基础数据同步服务器数据到客户端";
        public override string Author => "王立新";

        protected override void load()
        {
            if (LoadConfig.LoadBond)
            {
                registerObject("Bond", DataHandler.Instance.GetAllBondDic());
                registerObject("BondByCode", DataHandler.Instance.GetAllBondDicByCode());
                registerObject("FundObjectives", DataHandler.Instance.GetAllFundObjectivesByCode());
        }
            // The handler is attached before the subscription, so it is already in place once the
            // clear topic is subscribed.
            BaseCEDASvr.Instance.OnClear += Instance_OnClear;
            BaseCEDASvr.Instance.SubScribe(new string[]{BaseCEDASvr.Instance.Topic_Clear});
            base.load();
        }

        public override void BeforeTerminating()
        {
            
        }

        public override void onNotify(string name, object o)
        {
            base.onNotify(name, o);
        }

        /// <summary>
        /// Drops null messages and any whose IsClear is not exactly "Y", including a null IsClear.
        /// Otherwise it rebroadcasts the same object under Consts.Topic_Clear.
        /// </summary>
        private void Instance_OnClear(ClearPo obj)
        {
            if (obj==null) return;
            if (!"Y".Equals(obj.IsClear)) return;
            LogHelper.Info("receive a clear msg,so reload order");
            Application.BroadCast(Consts.Topic_Clear, obj);
        }
    }
}
