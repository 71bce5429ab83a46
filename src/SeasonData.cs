/*
 * Serializable record of one season: its index, id, name, start and end, and five-slot arrays of
 * medals and rewards.
 */
using System;

namespace BrisaTec.Ccg
{
    [Serializable]
    public class SeasonData
    {
        public int Index;
        public DBID Dbid;
        public string Name;
        public DateTime Start;
        public DateTime End;
        public string[] ShowcaseMedals = new string[5];
        public string[] RewardMedals = new string[5];
        public Rewards[] Rewards = new BrisaTec.Ccg.Rewards[5];
        public Rewards[] FinalRewards = new BrisaTec.Ccg.Rewards[5];
    }
}
