/*
 * Abstract base component that passes a fixed third argument, "Server Fetch", to SelroZaComponent.
 */
namespace EvnoVex.Websocket
{
    public abstract class WsClientComponent : SelroZa.SelroZaComponent
    {
        public WsClientComponent(string name, string nickname, string description)
            : base(name, nickname, "Server Fetch", description)
        {

        }
    }
}
