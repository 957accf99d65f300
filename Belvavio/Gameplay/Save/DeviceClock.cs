using System;
using Belvavio.Core.Eggs;
using Belvavio.Core.Save;

namespace Belvavio.Gameplay.Save
{
    /// <summary>
    /// A clock that never runs backwards: if the device time is earlier than the
    /// last time seen, the last time seen is returned instead, so winding the
    /// device clock back does not undo time that has passed.
    /// </summary>
    public sealed class DeviceClock : ITimeProvider
    {
        private readonly SaveData save;

        public DeviceClock(SaveData save) { this.save = save; }

        public DateTime UtcNow
        {
            get
            {
                DateTime now = DateTime.UtcNow;
                // Reading moves lastSeenUtcTicks forward, so it changes the save data. If the
                // device is an hour behind the stored time, the stored time is returned unchanged
                // until the device catches up.
                if (now.Ticks < save.lastSeenUtcTicks)
                    return new DateTime(save.lastSeenUtcTicks, DateTimeKind.Utc);
                save.lastSeenUtcTicks = now.Ticks;
                return now;
            }
        }
    }
}
