/*
 * Synchronises player names over the network. The local player's instance retries each frame until
 * its control component yields a head object and the head's name controller gives a non-empty
 * name. It then sends that name with the head's network id to the server through a command. The
 * server keeps one entry per head id in a synchronised list, and every client applies each changed
 * entry, plus the whole list on Start, by finding that head and setting its name controller's
 * text.
 */
using ControllerMenuExt.Scripts.Controls;
using Interfaces.Scripts;
using SteamVRScripts;
using UnityEngine;
using UnityEngine.Networking;

namespace ControllerMenuExt.Scripts.Name
{
    public class TxNameNetworkSync : NetworkBehaviour, INameUpdator
    {
        public struct PlayerInstance
        {
            public NetworkInstanceId id;
            public string player_name;

            public PlayerInstance(NetworkInstanceId headNetId, string playerName) {
                id = headNetId;
                player_name = playerName;
            }
        }

        /// <summary>
        /// SerializeItem writes the id before the name, and DeserializeItem must read them back in
        /// that same order.
        /// </summary>
        public class SyncListPlayerInstance : SyncListStruct<PlayerInstance>
        {
            public override void SerializeItem(NetworkWriter writer, PlayerInstance item)
            {
                writer.Write(item.id);
                writer.Write(item.player_name);
            }

            public override PlayerInstance DeserializeItem(NetworkReader reader)
            {
                PlayerInstance item = new PlayerInstance();
                item.id = reader.ReadNetworkId();
                item.player_name = reader.ReadString();
                return item;
            }
        }
        
        // The syncronised player list which contains all player's names.
        [SyncVar]
        private SyncListPlayerInstance m_playerList = new SyncListPlayerInstance();

        /// <summary>
        /// Set only once both the control component and its head are found.
        /// </summary>
        private bool m_isInitiated = false;
        /// <summary>
        /// Set once a non-empty name has been sent, so Update stops retrying.
        /// </summary>
        private bool m_nameActivated = false;
        private TxCtrlNetworkSync m_controlManager;
        private GameObject m_head;

        // Use this for initialization
        private void Start()
        {
            // Registering the callback first means later list changes are applied, while the loop
            // below applies entries that already arrived.
            m_playerList.Callback = PlayerListUpdated;
            if (isLocalPlayer)
                Initiate();
            
            for (int i = 0; i < m_playerList.Count; i++)
            {
                SetRemotePlayerName(m_playerList[i]);
            }
        }

        // Update is called once per frame
        private void Update()
        {
            // Only allow initialisation and broadcasting for local player
            if (!isLocalPlayer) return;

            // Retried every frame because the control component or its head may not exist yet when
            // Start runs.
            if (!m_isInitiated)
                Initiate();
            if (!m_nameActivated)
                ActivateName();
        }

        // Initialise name visibility and controller
        private void Initiate()
        {
            m_controlManager = gameObject.GetComponent<TxCtrlNetworkSync>();
            if (m_controlManager != null)
                m_head = m_controlManager.GetHead();

            if (m_controlManager != null 
                && m_head != null)
            {
                m_isInitiated = true;
            }
        }

        private void ActivateName()
        {
            if (!m_isInitiated) return;

            // Gets the name of the player from the name controller
            string name = GetPlayerName();
            // An empty result means no head was found yet, so the attempt is repeated next frame.
            if (name != "")
            {
                m_nameActivated = true;
                UpdatePlayerListOnServer(name);
            }
        }

        private string GetPlayerName()
        {
            // The head is looked up again here because Initiate may have found the control
            // component but not yet a head.
            if (m_head == null)
                m_head = m_controlManager.GetHead();

            if (m_head != null)
                return m_head.GetComponentInChildren<TxNameController>().PlayerName;
            return "";
        }
        
        private void UpdatePlayerListOnServer(string playerName)
        {
            // UpdateName can arrive before Initiate has succeeded, so one more attempt is made
            // here.
            if (!m_isInitiated) Initiate();

            NetworkInstanceId headNetId = m_head.GetComponentInChildren<NetworkIdentity>().netId;

            CmdSetName(headNetId, playerName);
        }

        private void PlayerListUpdated(SyncList<PlayerInstance>.Operation op, int itemIndex)
        {
            // After a removal the reported index can point past the end, for example removing
            // index 2 from three entries leaves Count 2. Such changes are skipped, so removals
            // never touch a displayed name.
            if (itemIndex < 0 || itemIndex >= m_playerList.Count)
                return;

            SetRemotePlayerName(m_playerList[itemIndex]);
        }

        /// <summary>
        /// Stops at the first match; CmdSetName removes any match before adding, so there is at
        /// most one entry per head id.
        /// </summary>
        private void DeleteNameIfExists(NetworkInstanceId headNetId)
        {
            int indexToDelete = -1;
            for (int i = 0; i < m_playerList.Count; i++)
            {
                if (m_playerList[i].id == headNetId)
                {
                    indexToDelete = i;
                    break;
                }
            }

            if (indexToDelete >= 0)
                m_playerList.RemoveAt(indexToDelete);
        }

        [Command]
        protected void CmdSetName(NetworkInstanceId headNetId, string name)
        {
            // An empty id could never be found by clients, so the entry is not added.
            if (headNetId.IsEmpty())
            {
                print("[Error] CmdSetName: Setting the name failed. Head Network id is empty.");
                return;
            }

            // Update list when name exists, else create entry in list.
            DeleteNameIfExists(headNetId);

            // Creates a new entry in list, which synchronizes the name across all clients.
            m_playerList.Add(new PlayerInstance(headNetId, name));
        }

        /// <summary>
        /// Resolves the head through this client's scene by network id, then sets the text on the
        /// name object that the head controller returns, logging and stopping if either is missing.
        /// </summary>
        private void SetRemotePlayerName(PlayerInstance instance)
        {
            GameObject head = null;
            GameObject nameObj = null;

            head = ClientScene.FindLocalObject(instance.id);

            if (head != null)
                nameObj = head.GetComponent<TxHeadController>().GetNameObject();
            else
            {
                print("[Error] SetRemotePlayerName: Setting the name failed. Please provide Head Network id.");
                return;
            }

            if (nameObj != null)
                nameObj.GetComponent<TxNameController>().SetPlayerName(instance.player_name);
            else
                print("[Error] SetRemotePlayerName: Setting the name failed. Name object is missing.");
        }

        /// <summary>
        /// Lets other code push a changed name after the first one, using the same path to the
        /// server.
        /// </summary>
        public void UpdateName(string value)
        {
            UpdatePlayerListOnServer(value);
        }
    }
}
