/*
 * Creates or updates one Windows Firewall inbound rule by running netsh up to twice through a
 * single reused Process. It first asks netsh to show the rule by name. If that output lacks "Ok",
 * it adds an inbound TCP allow rule for the given port, limited to the service executable.
 * Otherwise it sets the existing rule's port and program. Each netsh step is judged only by
 * whether its standard output contains "Ok", and failures are logged rather than thrown.
 */
using System.Diagnostics;
using CYRETIX.Common;
using Serilog;

namespace CYRETIX.Service.Configuration;

/// <summary>
/// Wrapper for Windows firewall manager module.
/// </summary>
public static class FirewallManager
{
    /// <summary>
    /// The embedded quotes let netsh read the spaced name as one value. The same string is used by
    /// the show, add and set commands, so renaming it means a rule made under the old name is no
    /// longer found, and a second rule is added.
    /// </summary>
    private const string _ruleName = "\"CYRETIX Client-Server Communication\"";

    #region Public Method Library

    /// <summary>
    /// Creates or updates a firewall rule to allow CYRETIX Client-Server communication
    /// through Windows Firewall for the specified port.
    /// </summary>
    /// <param name="portNumber">
    ///     A valid port number from 1-65535.
    ///     port number.
    /// </param>
    public static void SetFirewallRulePort(ushort portNumber)
    {
        Log.Debug("Attempting to set the firewall rule port to PortNumber: {PortNumber}", portNumber);

        // First checking if the rule already exists...
        ProcessStartInfo info = new("netsh")
                                {
                                    Arguments = "advfirewall firewall show rule name=" + _ruleName,
                                    RedirectStandardOutput = true,
                                    UseShellExecute = false,
                                    CreateNoWindow = true,
                                };
        using Process process = new()
                          {
                              StartInfo = info,
                          };
        // Standard output must be redirected, with UseShellExecute false, or StandardOutput cannot
        // be read here.
        process.Start();
        // Reading to the end before WaitForExit keeps netsh from blocking on a full output pipe
        // while this thread waits for it to exit.
        string results = process.StandardOutput.ReadToEnd();
        process.WaitForExit();

        // The check is a case-sensitive substring test. Any netsh failure on the show command, not
        // only a missing rule, sends control down the add path.
        if (!results.Contains("Ok"))
        {
            // Adding new rule
            Log.Debug("The rule with RuleName: {RuleName} does not exist. It will be created.", _ruleName);

            // The Process keeps this same ProcessStartInfo, so changing Arguments here changes
            // what the next Start runs.
            info.Arguments = "advfirewall firewall add rule " +
                             "name=" + _ruleName + " " +
                             "dir=in " +
                             "action=allow " +
                             "protocol=TCP " +
                             $"localport={portNumber} " +
                             "enable=yes " +
                             "profile=any " +
                             "program=\"" + CyretixEnvironment.Component.Service + '\"' +
                             " description=\"Allows CYRETIX clients to connect to the local CYRETIX server. " +
                             "This rule was created automatically by Obsafen Software Manager (CYRETIX). " +
                             "To change the port CYRETIX uses to communicate with clients, " +
                             "navigate to the CYRETIX settings.\"";
            // Restarting the same Process object is allowed because the previous netsh run has
            // already exited.
            process.Start();
            results = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (results.Contains("Ok"))
            {
                Log.Debug("Successfully created the rule.");
            }
            else
            {
                // Both the arguments and the netsh output are logged, so a failed add can be
                // reproduced by hand.
                Log.Error("The rule was not created. Arguments: {Arguments} Output: {Output}", info.Arguments, results);
            }

            // Returning here keeps the update branch from running again on a rule that was just
            // created.
            return;
        }

        // Only the port and program are changed below; direction, action, profile and description
        // keep whatever the existing rule already has.
        Log.Debug("The rule already exists. It will be updated. Rule: {Rule}", results);

        // update rule
        info.Arguments = @"advfirewall firewall " +
                         $"set rule " +
                         $"name={_ruleName} " +
                         $"new " +
                         $"localport={portNumber} " +
                         $"program=\"{CyretixEnvironment.Component.Service}\"";
        // This is the same start, read, then wait order as above, for the same reason.
        process.Start();
        results = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (results.Contains("Ok"))
        {
            Log.Debug("Successfully updated the rule.");
        }
        else
        {
            // Failure is only logged, so a caller gets no signal that the port is still blocked.
            Log.Error("The rule was not updated. Arguments: {Arguments} Output: {Output}", info.Arguments, results);
        }
    }

    #endregion
}
