// Example of the logon restriction policy (009), which the product keeps packed in
// SystemConfiguration.xml (m_iLogonRestrictionSettings). Run by scripts/example-logon-restriction.sh.
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;

// Make the setting and save it: on, block after 3 failed logons, for 15 minutes.
LogonRestrictionManager manager = new LogonRestrictionManager(true);
manager.IsEnableLogonRestriction = true;
manager.LogonRestrictionFailedTimes = 3;
manager.LogonRestrictionBlockedTime = 15;
manager.SaveLogonRestrictionSetting();
Console.WriteLine("saved   m_iLogonRestrictionSettings = 0x{0:X8}", manager.GetLogonRestrictionSettingValue());

// Reload it from the file.
LogonRestrictionManager reloaded = new LogonRestrictionManager(true);
Console.WriteLine("loaded  enabled = {0}, failed logons = {1}, blocked minutes = {2}",
    reloaded.IsEnableLogonRestriction, reloaded.LogonRestrictionFailedTimes, reloaded.LogonRestrictionBlockedTime);

// A user fails to log on, and is blocked at the third failure for the block time.
for (int failures = 1; failures <= 3; failures++)
{
    Console.WriteLine("{0} failed logon(s): block = {1}", failures, reloaded.IsReachBlockCondition(failures));
}
Console.WriteLine("blocked 5 minutes ago:  still blocked = {0}", reloaded.IsUnderBlockStatus(DateTime.Now.AddMinutes(-5)));
Console.WriteLine("blocked 20 minutes ago: still blocked = {0}", reloaded.IsUnderBlockStatus(DateTime.Now.AddMinutes(-20)));
