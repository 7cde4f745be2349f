using System.Reflection;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
namespace PeakCompanion.Tests
{
    public class ScratchMulti
    {
        private readonly ITestOutputHelper _o;
        public ScratchMulti(ITestOutputHelper o) { _o = o; }
        [Fact]
        public void Diag()
        {
            using (var host = new TestHost())
            {
                var p = PhotonNetwork.HostAddRemotePlayer("Alice");
                Example.HostWorld.BuildCharacter("Alice", new Vector3(-2,0,-1), p);
                int seen = PhotonNetwork.SentEvents.Count;
                System.Action<float> run = s => { for (int i = 0; i < (int)(s*60); i++) { EngineLoop.RunFrame(1f/60f); for (int end = PhotonNetwork.SentEvents.Count; seen < end; seen++) { var e = PhotonNetwork.SentEvents[seen]; bool r = e.Options.TargetActors != null ? System.Array.IndexOf(e.Options.TargetActors, p.ActorNumber) >= 0 : e.Options.Receivers != Photon.Realtime.ReceiverGroup.MasterClient; if (r) PhotonNetwork.HostDeliverEvent(p, e.Code, e.Content);} } };
                run(1f);
                var remotes = (System.Collections.IDictionary)typeof(PeakCompanion.Network.PhotonSync).GetField("_remotes", BindingFlags.NonPublic|BindingFlags.Instance).GetValue(PeakCompanion.Network.PhotonSync.Instance);
                var proxy = (Component)remotes[p.ActorNumber];
                Item thrown = Object.FindObjectsByType<Item>(FindObjectsSortMode.None)[0];
                _o.WriteLine($"item {thrown.name} state {thrown.itemState} active {Item.ALL_ACTIVE_ITEMS.Count} rig {thrown.rig}");
                Vector3 target = proxy.transform.position;
                thrown.transform.position = target + new Vector3(2.5f, 0.35f, 0f);
                thrown.rig.isKinematic = false;
                thrown.rig.linearVelocity = new Vector3(-14f, 0f, 0f);
                thrown.RPC_SetThrownData(host.Local.photonView.ViewID, 1f);
                for (int k = 0; k < 20; k++) { run(1f/60f*1.01f); _o.WriteLine($"t{k} item {thrown.transform.position} v {thrown.rig.linearVelocity} proxy {proxy.transform.position} comp {TestHost.Companion.transform.position} state {TestHost.Companion.InteractionState}"); }
                for (int i = 0; i < PhotonNetwork.SentEvents.Count; i++) { var c = PhotonNetwork.SentEvents[i].Content as object[]; if (c != null && (byte)c[2] != 1 && (byte)c[2] != 11) _o.WriteLine("sent " + c[2]); }
            }
        }
    }
}
