/*
 * Mirrors a player's object highlight onto other clients. The public calls send a command to the
 * server, which broadcasts an RPC; each remote copy of this player object then looks the object up
 * by its API id in the scene manager and toggles its HighlightObjectScript. The last highlighted
 * id is kept per instance, so a new highlight first clears the previous one and an unhighlight
 * knows what to clear. The scene manager lookup is retried every frame until it succeeds, and
 * until then highlight calls change nothing on that client.
 */
using System;
using ObjectsScripts.Scripts;
using Valve.VR.InteractionSystem;
using ControllerMenuExt.Scripts.SyncInterfaces;
using Interfaces.Scripts;
using UnityEngine;
using UnityEngine.Networking;
using Hand = Valve.VR.InteractionSystem.Hand;

namespace ControllerMenuExt.Scripts.Tools
{
    public class TxHighlightNetworkSync : NetworkBehaviour, ITxHighlightNetworkSync
    {
        /// <summary>
        /// Empty means this instance has nothing highlighted; both RPCs test it with IsNullOrEmpty
        /// before unhighlighting.
        /// </summary>
        private string m_lastObjectHighlightedApiId = "";

        private IPSScene m_sceneManager;
        private bool m_isInitiated;

        private void Start()
        {
            Initiate();
        }
        /// <summary>
        /// Keeps calling Initiate each frame, since the scene manager may not be available yet when
        /// Start runs.
        /// </summary>
        private void Update()
        {
            if(m_isInitiated == false)
            {
                Initiate();
            }
        }

        //*******************Commands***********************
        public void HighlightObject(string objectApidId)
        {
            // Goes through the server so the resulting RPC reaches every client; no highlight is
            // changed on the calling side by this method.
            CmdHighlightObject(objectApidId);
        }
        public void UnHighlightLastObject()
        {
            CmdUnHighlightLastObject();
        }
        //*******************Commands***********************

        //*******************Networking Calls***********************
        [Command]
        protected void CmdHighlightObject(string objectApidId)
        {
            RpcHighlightObject(objectApidId);
        }
        [Command]
        protected void CmdUnHighlightLastObject()
        {
            RpcUnHighlightLastObject();
        }
        //*******************Networking Calls***********************



        //*******************Server RPC***********************
        [ClientRpc]
        protected void RpcHighlightObject(string objectApidId)
        {
            // The player who issued the highlight skips it, so only other clients' copies of this
            // player object change highlights.
            if (isLocalPlayer) return;
            try
            {
                // Clears the previous highlight first, so each remote client shows at most one
                // highlighted object per player. Example: highlighting "A" then "B" unhighlights
                // "A" before "B" is highlighted and stored.
                if(!string.IsNullOrEmpty(m_lastObjectHighlightedApiId))
                {
                    UnHighlightObjectHit(m_lastObjectHighlightedApiId);
                    m_lastObjectHighlightedApiId = string.Empty;
                }
                // A null or empty id still clears the previous highlight, but it stores nothing
                // and logs an error.
                if (!string.IsNullOrEmpty(objectApidId))
                {
                    // The id is stored before the lookup, so an id whose object isn't found is
                    // still remembered and is tried again on the next unhighlight.
                    m_lastObjectHighlightedApiId = objectApidId;
                    HighlightObjectHit(objectApidId);
                }
                else
                {
                    print("[Error] RpcHighlightObject: Highlight failed.");
                }
            }
            catch (Exception)
            {
            }
        }

        [ClientRpc]
        protected void RpcUnHighlightLastObject()
        {
            // Same ownership rule as RpcHighlightObject: the issuing player's copy does nothing.
            if (isLocalPlayer) return;
            try
            {
                if (!string.IsNullOrEmpty(m_lastObjectHighlightedApiId))
                {
                    UnHighlightObjectHit(m_lastObjectHighlightedApiId);
                    m_lastObjectHighlightedApiId = string.Empty;
                }
            }
            catch (Exception)
            {
            }
        }
        //*******************Server RPC***********************

        private void Initiate()
        {
            if (m_sceneManager == null)
            {
                // Stays null until ObjectRetriever can supply the scene; m_isInitiated is set only
                // once a scene manager is found.
                m_sceneManager = ObjectRetriever.GetIPSScene();
            }
            if(m_sceneManager != null)
            {
                m_isInitiated = true;
            }
        }

        private void HighlightObjectHit(string componentApiId)
        {
            // Without a scene manager the call returns quietly and logs nothing.
            if (m_sceneManager != null) 
            {
                // Resolves the API id to a scene object. A missing object, or an object without
                // HighlightObjectScript, is only logged.
                var hitObject = m_sceneManager.GetGameObject(componentApiId);
                if(hitObject != null)
                {
                    //Change GO state to indicate that Object is hit.
                    HighlightObjectScript highlightScript = hitObject.GetComponent<HighlightObjectScript>();
                    if (highlightScript != null)
                    {
                        highlightScript.SetHighlight(true);
                    }
                    else
                    {
                        print("[Error] HighlightObjectHit: Highlight failed - highlight script not found.");
                    }
                }
                else
                {
                    print("[Error] HighlightObjectHit: Highlight failed - hitObject not found.");
                }
            }
        }
        private void UnHighlightObjectHit(string componentApiId)
        {
            if (m_sceneManager != null)
            {
                // Same lookup as HighlightObjectHit, but it calls SetHighlight(false).
                var hitObject = m_sceneManager.GetGameObject(componentApiId); 
                if(hitObject != null) 
                {
                    HighlightObjectScript highlightScript = hitObject.GetComponent<HighlightObjectScript>();
                    if (highlightScript != null)
                    {
                        highlightScript.SetHighlight(false);
                    }
                    else
                    {
                        print("[Error] UnHighlightObjectHit: UnHighlight failed - highlight script not found.");
                    }
                }
                else 
                {
                    print("[Error] UnHighlightObjectHit: UnHighlight failed - previousHitComponent not found.");
                }
            }
        }
        private void HighlightMaterial(MeshRenderer meshRenderer)
        {
            meshRenderer.material = new Material(Shader.Find("Outlined/Diffuse"));
            meshRenderer.material.SetColor("_OutlineColor", new Color32(0, 223, 255, 255));
            meshRenderer.material.SetColor("_Color", new Color32(0,223, 255,255));
            //Desired glow effect outline.
            meshRenderer.material.SetFloat("_Outline", 0.25f);
        }
    }
}
