namespace UniversalUpgradeTool
{
    // One step of an UpgradePlan. For PAUSE and REBOOT, filename holds the time to wait in milliseconds.
    class UpgradeStep
    {
        public enum Action { SEND_FILE, TRY_FILE, PAUSE, REBOOT, REDEVELOP }

        public Action action;
        public string description;
        public string filename;
        public byte[] payload;

        public UpgradeStep(Action action, string description, string filename, byte[] payload)
        {
            this.action = action;
            this.description = description;
            this.filename = filename;
            this.payload = payload;
        }
    }
}
