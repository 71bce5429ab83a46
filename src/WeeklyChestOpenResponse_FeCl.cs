using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class WeeklyChestOpenResponse_FeCl : NetMessage
    {
        public Rewards Rewards;
        /// <summary>When the chest was opened (UTC).</summary>
        public DateTime OpenTime;
        public DateTime EnergyTimestamp;
        /// <summary>Localization key of the reason the chest could not be opened; null on success.</summary>
        public string Error;

        private WeeklyChestOpenResponse_FeCl() : base(EMessage.OpenWeeklyChest) { }
        public WeeklyChestOpenResponse_FeCl(ulong token, Rewards rewards, DateTime openTime, DateTime energyTimestamp, string error) : base(EMessage.OpenWeeklyChest, token)
        {
            Rewards = rewards;
            OpenTime = openTime;
            EnergyTimestamp = energyTimestamp;
            Error = error;
        }
    }
}
