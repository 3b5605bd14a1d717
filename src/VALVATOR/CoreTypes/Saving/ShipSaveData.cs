/*
 * Collects one ship's identifier, range limits, status strings and one save object per subsystem
 * into a single serializable record.
 */
using System;

namespace VALVATOR.CoreTypes.Saving {
    [Serializable]
    public class ShipSaveData {
        public Guid guid;
        public float maxSensorRange;
        public float maxCommRange;
        public float maxWeaponsRange;
        public float maxTractorBeamRange;
        public string status;
        public string alertLevel;
        /// <summary>
        /// Each section starts as a new empty object, so a fresh record has no null sections even
        /// when a section gets no save reply.
        /// </summary>
        public RepairsSaveData repairs = new();
        public PowerSaveData power = new();
        public MailSaveData mail = new();
        public DefenseSaveData defense = new();
        public InventorySaveData inventory = new();
        public HelmSaveData helm = new();
        public HyperdriveSaveData hyperdrive = new();
        public VideoSaveData video = new();
        public EnvironmentSaveData environment = new();
        public VisualEffectsSaveData visualEffects = new();
        public VolumeSaveData volume = new();
        public MusicSaveData music = new();
        public TimersSaveData timers = new();
        public MissionSaveData mission = new();
    }
}
