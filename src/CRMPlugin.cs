/*
 * Starts the data and sync handlers, then registers broker accounts, institutions and contacts
 * from the DataHandler singleton under "CRM_" names before the base load runs.
 */
using RALMETEC.Frame.Plugin;
using RALMETEC.Frame.Utils;
using RALMETEC.Data.Plugin.Handler;
using RALMETEC.Common.Utils;

namespace RALMETEC.Data.Plugin
{
    public class CRMPlugin : AbstractPlugin
    {
        /// <summary>
        /// Default tag 5, replaceable through the Tag setter.
        /// </summary>
        private int _tag = 5;
        public override int Tag
        {
            get => _tag;
            set => _tag = value;
        }

        public override int PluginKey => 1;
        public override string PluginName => "CRM数据插件";
        public override string Description => "CRM数据同步服务器数据到客户端";
        public override string Author => "王立新";

        protected override void load()
        {
            // Only logs the bond-load switch; nothing in this plugin branches on it.
            LogHelper.Info("LoadConfig.LoadBond:" + LoadConfig.LoadBond.ToString());
            // Start comes before the three Get calls below, which read from the same handler.
            DataHandler.Instance.Start();
            //开启即开启同步
            SyncDataHandler.Instance.Start();
            registerObject("CRM_Account", DataHandler.Instance.GetAllBrokerData());
            registerObject("CRM_Inst", DataHandler.Instance.GetAllInstData());
            //联系人
            registerObject("CRM_Contact", DataHandler.Instance.GetAllContactData());
            base.load();
        }

        public override void BeforeTerminating()
        {
            
        }

        public override void onNotify(string name, object o)
        {
            base.onNotify(name, o);
        }
    }
}
