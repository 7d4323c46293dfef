namespace InstallerDB { public enum Activity { Setup_Install, Setup_Upgrade, Setup_Uninstall, Unknown } }
