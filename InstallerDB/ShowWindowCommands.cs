namespace InstallerDB { public enum ShowWindowCommands { Hide = 0 } }
