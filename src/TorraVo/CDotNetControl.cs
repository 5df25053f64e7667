namespace TorraVo
{
    /// <summary>
    /// The proxy of a control: kept in the control map instead of the object map.
    /// </summary>
    public class CDotNetControl : CDotNetObject
    {
        public CDotNetControl(int id) : base(id)
        {
        }

        public override void AddToIdMap()
        {
            Global.GetGlobals().g_ControlId2Proxy.Add(this.GetId(), this);
        }

        public override void RemoveFromIdMap()
        {
            Global.GetGlobals().g_ControlId2Proxy.Remove(this.GetId());
        }
    }
}
