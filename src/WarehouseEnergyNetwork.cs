using Photon.Pun;
using UnityEngine;

namespace Fan.WarehouseEnergy
{
    /// <summary>
    /// Relay on the object that holds a pad's PhotonView. The authority sends the crystal's energy and the
    /// charging beam's target view ID to the other players; on their side the RPCs hand the values to the
    /// plugin for the pad this relay is bound to.
    /// </summary>
    internal sealed class WarehouseEnergyNetwork : MonoBehaviour
    {
        private WarehouseEnergyPlugin _plugin;
        private WarehouseEnergyPlugin.PadState _pad;
        private PhotonView _view;

        internal void Bind(WarehouseEnergyPlugin plugin, WarehouseEnergyPlugin.PadState pad, PhotonView view)
        {
            _plugin = plugin;
            _pad = pad;
            _view = view;
        }

        internal void BroadcastEnergy(float energyFraction)
        {
            Send("RPC_WarehouseEnergySetEnergy", energyFraction);
        }

        internal void BroadcastChargingTarget(int targetViewId)
        {
            Send("RPC_WarehouseEnergySetChargingTarget", targetViewId);
        }

        /// <summary>
        /// Outside a room there is nobody to tell, so nothing is sent.
        /// </summary>
        private void Send(string methodName, object value)
        {
            if (!PhotonNetwork.InRoom)
            {
                return;
            }

            if (_view == null)
            {
                if (_plugin != null)
                {
                    _plugin.LogNetworkWarning("Warehouse Energy could not send " + methodName + ": the relay on '" + name + "' has no PhotonView.");
                }
                return;
            }

            _view.RPC(methodName, RpcTarget.Others, value);
        }

        [PunRPC]
        private void RPC_WarehouseEnergySetEnergy(float energyFraction)
        {
            if (IsBound("RPC_WarehouseEnergySetEnergy"))
            {
                _plugin.ApplyReplicatedEnergy(_pad, energyFraction);
            }
        }

        [PunRPC]
        private void RPC_WarehouseEnergySetChargingTarget(int targetViewId)
        {
            if (IsBound("RPC_WarehouseEnergySetChargingTarget"))
            {
                _plugin.ApplyReplicatedChargingTarget(_pad, targetViewId);
            }
        }

        private bool IsBound(string methodName)
        {
            if (_plugin != null && _pad != null)
            {
                return true;
            }

            if (_plugin != null)
            {
                _plugin.LogNetworkWarning("Warehouse Energy received " + methodName + " on '" + name + "' before a crystal pad was bound to it.");
            }
            return false;
        }
    }
}
