// Stand-in for the game's QuestManager and EQuestState (the game is not available here): only the quest
// state RPCs, which carry the mod's messages. The RpcLogic___ methods are the RPC bodies that the mod
// patches; the entry points run them here or send the call to the other side through Il2CppFishNet.Wire.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppFishNet;
using Il2CppFishNet.Connection;
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.Quests
{
    public enum EQuestState
    {
        Inactive = 0,
    }

    public class QuestManager : NetworkSingleton<QuestManager>
    {
        [System.NonSerialized] private List<string> _applied;

        /// <summary>Stand-in only: every "text state" that reached the game's own receive body, in order.</summary>
        public List<string> AppliedQuestStates => _applied ??= new List<string>();

        /// <summary>Server RPC: on the host its body runs here; a client sends it to the host.</summary>
        public void SendQuestState(string questGuid, EQuestState state)
        {
            if (InstanceFinder.IsServer)
                RpcLogic___SendQuestState_1(questGuid, state);
            else
                Wire.Send(Wire.QuestLine("SendQuestState", state, questGuid));
        }

        /// <summary>Host only: runs the body here and sends the call to the clients (a null connection means all).</summary>
        public void ReceiveQuestState(NetworkConnection conn, string questGuid, EQuestState state)
        {
            if (!InstanceFinder.IsServer)
            {
                Wire.Warn("ReceiveQuestState: only the server calls it.");
                return;
            }
            RpcLogic___ReceiveQuestState_2(conn, questGuid, state);
            Wire.Send(Wire.QuestLine("ReceiveQuestState", state, questGuid));
        }

        /// <summary>Body of SendQuestState on the host: the host takes the state and passes it to everyone.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___SendQuestState_1(string questGuid, EQuestState state)
        {
            ReceiveQuestState(null, questGuid, state);
        }

        /// <summary>Body of ReceiveQuestState on each peer: the quest takes the state.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___ReceiveQuestState_2(NetworkConnection conn, string questGuid, EQuestState state)
        {
            AppliedQuestStates.Add(questGuid + " " + state);
        }
    }
}
