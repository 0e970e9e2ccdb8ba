using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace SmartDockDeploymentApp.Utils;

/// <summary>
/// A known dock or device. The EthernetMAC is what identifies the device in an ARP answer.
/// </summary>
public class KnownDock
{
    public string Name { get; set; } = "";
    public string IPAddress { get; set; } = "";
    /// <summary>Ethernet MAC the device is recognised by.</summary>
    public string EthernetMAC { get; set; } = "";
}

/// <summary>How much of the fingerprint a network segment matches.</summary>
public class NetworkEvidence
{
    public FingerprintMatchLevel MatchLevel { get; set; }
    /// <summary>The network is accepted.</summary>
    public bool HasEvidence { get; set; }
    public NetworkCandidate Candidate { get; set; }
    /// <summary>ARP answers that were matched to known devices, IP address to MAC.</summary>
    public Dictionary<string, string> DockHits { get; set; } = new Dictionary<string, string>();
    /// <summary>One line reason for the log and the status text.</summary>
    public string Detail { get; set; } = "";
}

/// <summary>Final verdict of one recovery run.</summary>
public class NetworkRecoveryResult
{
    public NetworkRecoveryResultType ResultType { get; set; }
    /// <summary>The network to bind, null when the run gave up.</summary>
    public NetworkCandidate Candidate { get; set; }
    /// <summary>
    /// True when the candidate address is not the address the server was listening on.
    /// </summary>
    public bool IPChanged { get; set; }
    /// <summary>Devices that were found on the accepted network.</summary>
    public Dictionary<string, string> DockHits { get; set; } = new Dictionary<string, string>();
    public string Detail { get; set; } = "";
}

/// <summary>
/// Pick the right network after the cable has been unplugged and plugged back at a different site.
/// </summary>
public static class NetworkRecoveryService
{
    /// <summary>How long one round of candidate checks waits before the next round starts.</summary>
    private const int RoundIntervalMs = 2000;
    /// <summary>
    /// How long a candidate must keep the same address before it is checked.
    /// </summary>
    private const int CandidateStableSeconds = 12;
    /// <summary>
    /// How long a checked candidate is left alone before it is checked again.
    /// </summary>
    private const int ReEvaluateSeconds = 20;
    /// <summary>
    /// At most this many last known device addresses are probed directly before the whole segment is swept.
    /// </summary>
    private const int MaxKnownDockProbe = 20;

    /// <summary>
    /// Keys have the form "NICId|IP". All three maps are static and are cleared at the start of
    /// every RunAsync, so they only describe the current run.
    /// </summary>
    private static readonly Dictionary<string, DateTime> _firstSeen = new Dictionary<string, DateTime>();
    private static readonly Dictionary<string, DateTime> _lastEvaluated = new Dictionary<string, DateTime>();
    /// <summary>
    /// State of each checked candidate, kept between the rounds.
    /// True  = the candidate was searched for devices.
    /// False = the gateway is there but does not answer ARP.
    /// </summary>
    private static readonly Dictionary<string, bool> _segmentAlive = new Dictionary<string, bool>();

    /// <summary>
    /// Run one recovery until a network is confirmed, the timeout passes or the run is cancelled.
    /// </summary>
    /// <param name="knownDocks">Ethernet MAC and last known addresses of the known devices.</param>
    /// <param name="boundServerIP">Address the server is listening on now.</param>
    /// <param name="timeoutSeconds">How long a usable network is waited for.</param>
    /// <param name="progress">Status text for the UI, this must never block.</param>
    public static async Task<NetworkRecoveryResult> RunAsync(
        List<KnownDock> knownDocks,
        IPAddress boundServerIP,
        int timeoutSeconds,
        Action<string, string> progress,
        CancellationToken cancellationToken)
    {
        // Every step is logged first. A progress handler that throws is ignored, so the UI cannot
        // end the run.
        void Report(string stage, string message)
        {
            NetworkRecoveryLog.Write(stage, message);
            try { progress?.Invoke(stage, message); } catch (Exception) { }
        }

        NetworkRecoveryResult result = new NetworkRecoveryResult();
        RestfulAPI_SimDatabase.NetworkFingerprint baseline = NetworkFingerprintManager.Baseline;
        // Clearing here makes every address wait CandidateStableSeconds again, even one that was
        // stable in the last run.
        _firstSeen.Clear();
        _lastEvaluated.Clear();
        _segmentAlive.Clear();

        NetworkRecoveryLog.WriteFingerprint("Baseline", baseline);
        NetworkRecoveryLog.Write("Start", $"Bound server IP={boundServerIP}. Known devices={knownDocks.Count}. Timeout={timeoutSeconds}s (only counted while a candidate is available).");

        double consumedSeconds = 0;
        DateTime lastTick = DateTime.Now;
        bool waitReported = false;
        try
        {
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                DateTime now = DateTime.Now;
                // Measured from the start of the previous round, so it includes the delay and the
                // time spent sweeping. The first round adds about zero.
                double elapsedSeconds = (now - lastTick).TotalSeconds;
                lastTick = now;

                List<NetworkCandidate> candidates = await GetMatureCandidatesAsync(Report, progress);
                consumedSeconds += elapsedSeconds;

                if (candidates.Count == 0)
                {
                    // Written once per stretch without candidates. It is reset below, so it
                    // appears again if the candidates disappear later.
                    if (!waitReported)
                    {
                        Report("Wait", "No usable network card yet. Waiting for a cable or a wireless connection.");
                        waitReported = true;
                    }
                    if (consumedSeconds >= timeoutSeconds)
                    {
                        result.ResultType = NetworkRecoveryResultType.Timeout;
                        result.Detail = $"No usable network card appeared within {timeoutSeconds}s.";
                        Report("Timeout", result.Detail);
                        return result;
                    }
                    // A cancelled delay throws OperationCanceledException and the run ends as
                    // Cancelled.
                    await Task.Delay(RoundIntervalMs, cancellationToken);
                    continue;
                }
                waitReported = false;

                // Highest score first. LINQ ordering is stable, so equal scores keep the order the
                // interfaces were listed in.
                List<NetworkCandidate> ordered = candidates
                    .OrderByDescending(item => NetworkFingerprintManager.GetScore(baseline, item))
                    .ToList();

                foreach (NetworkCandidate candidate in ordered)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    string evaluationKey = candidate.NICId + "|" + candidate.IPAddress?.ToString();
                    // A candidate checked less than 20s ago is skipped. For example, one checked
                    // at t=0 is next looked at in the first round at or after t=20.
                    if (_lastEvaluated.TryGetValue(evaluationKey, out DateTime evaluatedTime) &&
                        (DateTime.Now - evaluatedTime).TotalSeconds < ReEvaluateSeconds)
                    {
                        continue;
                    }
                    // Stamped before the check, so a rejected candidate also waits
                    // ReEvaluateSeconds.
                    _lastEvaluated[evaluationKey] = DateTime.Now;

                    int score = NetworkFingerprintManager.GetScore(baseline, candidate);
                    Report("Check", $"Checking {candidate.Describe()} Score={score}");

                    // The original card coming back with the address it had. No device ARP needed.
                    if (IsOriginalCardBack(baseline, candidate))
                    {
                        result.ResultType = NetworkRecoveryResultType.Recovered;
                        result.Candidate = candidate;
                        result.IPChanged = IsIPChanged(boundServerIP, candidate);
                        result.Detail = "The original network card came back with the address that was recorded for it.";
                        Report("Found", $"{candidate.NICName} is the original card with the recorded address {candidate.IPAddress}. Rebind needed={result.IPChanged}.");
                        return result;
                    }

                    // A gateway is recorded but does not answer ARP, skip the device search.
                    if (candidate.GatewayIPAddress != null && candidate.GatewayMAC.Length == 0)
                    {
                        // Recorded as dead, so the timeout fallback prefers other candidates.
                        _segmentAlive[evaluationKey] = false;
                        Report("Reject", $"{candidate.NICName} has a gateway {candidate.GatewayIPAddress} that does not answer ARP. DHCP or 802.1X is probably not finished, or the segment is really down.");
                        continue;
                    }
                    _segmentAlive[evaluationKey] = true;

                    NetworkEvidence evidence = await EvaluateCandidateAsync(candidate, baseline, knownDocks, Report, cancellationToken);
                    // The first accepted candidate in score order wins, and lower ones are not
                    // checked in this round.
                    if (evidence.HasEvidence)
                    {
                        result.ResultType = NetworkRecoveryResultType.Recovered;
                        result.Candidate = candidate;
                        result.IPChanged = IsIPChanged(boundServerIP, candidate);
                        result.DockHits = evidence.DockHits;
                        result.Detail = evidence.Detail;
                        Report("Found", candidate.NICName + " is the right network. " + evidence.Detail);
                        return result;
                    }
                    Report("Reject", candidate.NICName + " rejected. " + evidence.Detail);
                }

                // Timeout is only checked after a full pass, so a round with long sweeps can run
                // past timeoutSeconds.
                if (consumedSeconds >= timeoutSeconds)
                {
                    // A candidate with a dead gateway is used only when no other is available.
                    NetworkCandidate best = ordered.FirstOrDefault(item => IsSegmentAlive(item)) ?? ordered.FirstOrDefault();
                    if (best?.IPAddress == null)
                    {
                        result.ResultType = NetworkRecoveryResultType.Timeout;
                        result.Detail = $"No candidate could be confirmed within {timeoutSeconds}s.";
                        Report("Timeout", result.Detail);
                        return result;
                    }
                    result.ResultType = NetworkRecoveryResultType.FallbackBestScore;
                    result.Candidate = best;
                    result.IPChanged = IsIPChanged(boundServerIP, best);
                    result.Detail = $"No candidate could be confirmed within {timeoutSeconds}s. {best.Describe()} has the highest score {NetworkFingerprintManager.GetScore(baseline, best)} and was taken anyway.";
                    Report("Fallback", result.Detail);
                    return result;
                }

                await Task.Delay(RoundIntervalMs, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            result.ResultType = NetworkRecoveryResultType.Cancelled;
            result.Detail = "Cancelled by the user.";
            NetworkRecoveryLog.Write("Cancel", result.Detail);
            return result;
        }
        catch (Exception exception)
        {
            result.ResultType = NetworkRecoveryResultType.Timeout;
            result.Detail = "Unexpected error. " + exception.Message;
            NetworkRecoveryLog.Write("Error", result.Detail);
            return result;
        }
    }

    /// <summary>
    /// Single check against one given interface and address.
    /// </summary>
    public static async Task<NetworkEvidence> EvaluateInterfaceAsync(string nicId, IPAddress ipAddress, List<KnownDock> knownDocks, CancellationToken cancellationToken)
    {
        NetworkEvidence evidence = new NetworkEvidence();
        try
        {
            if (string.IsNullOrWhiteSpace(nicId) || ipAddress == null)
            {
                evidence.Detail = "No interface to evaluate.";
                Log("Check", evidence.Detail);
                return evidence;
            }

            NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(item => item.Id == nicId);
            if (nic == null)
            {
                evidence.Detail = "The interface is gone.";
                Log("Check", evidence.Detail);
                return evidence;
            }

            // Matched by address text. If the address has left the card, the prefix falls back to
            // 24, which is a 256-address segment.
            UnicastIPAddressInformation entry = nic.GetIPProperties()?.UnicastAddresses?
                .FirstOrDefault(item => item.Address != null && item.Address.ToString() == ipAddress.ToString());
            NetworkCandidate candidate = await NetworkFingerprintManager.BuildCandidateAsync(nic, ipAddress, entry?.PrefixLength ?? 24);
            if (candidate == null)
            {
                evidence.Detail = "The interface could not be read.";
                Log("Check", evidence.Detail);
                return evidence;
            }

            RestfulAPI_SimDatabase.NetworkFingerprint baseline = NetworkFingerprintManager.Baseline;
            NetworkRecoveryLog.WriteFingerprint("Baseline", baseline);

            Log("Check", "Checking " + candidate.Describe());
            // Uses Log instead of a progress callback, so this check is only written to the file.
            return await EvaluateCandidateAsync(candidate, baseline, knownDocks, Log, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Unlike RunAsync, cancellation reaches the caller as an exception.
            throw;
        }
        catch (Exception exception)
        {
            evidence.Detail = "Unexpected error. " + exception.Message;
            NetworkRecoveryLog.Write("Error", evidence.Detail);
            return evidence;
        }
    }

    /// <summary>
    /// Fingerprint plus device search, shared by the normal recovery run and the single interface check.
    /// </summary>
    private static async Task<NetworkEvidence> EvaluateCandidateAsync(NetworkCandidate candidate, RestfulAPI_SimDatabase.NetworkFingerprint baseline, List<KnownDock> knownDocks, Action<string, string> report, CancellationToken cancellationToken)
    {
        NetworkEvidence evidence = new NetworkEvidence();
        evidence.Candidate = candidate;
        evidence.MatchLevel = NetworkFingerprintManager.GetMatchLevel(baseline, candidate);
        report("Check", $"{candidate.NICName} fingerprint match = {evidence.MatchLevel}");

        evidence.DockHits = await FindKnownDocksAsync(candidate, knownDocks, report, cancellationToken);
        // A known device answering ARP is enough by itself, even when the fingerprint match is
        // None.
        if (evidence.DockHits.Count > 0)
        {
            evidence.HasEvidence = true;
            evidence.Detail = $"{evidence.DockHits.Count} known device(s) answered ARP on this segment. Fingerprint={evidence.MatchLevel}.";
            return evidence;
        }

        if (CanAcceptWithoutDockHit(baseline, evidence.MatchLevel))
        {
            evidence.HasEvidence = true;
            evidence.Detail = $"Fingerprint {evidence.MatchLevel} but no device answered ARP, the devices are probably powered off.";
            return evidence;
        }

        evidence.HasEvidence = false;
        evidence.Detail = $"Fingerprint {evidence.MatchLevel}, no known device on this segment.";
        return evidence;
    }

    /// <summary>
    /// Candidates whose address has been stable for at least CandidateStableSeconds.
    /// </summary>
    private static async Task<List<NetworkCandidate>> GetMatureCandidatesAsync(Action<string, string> report, Action<string, string> progress)
    {
        List<NetworkCandidate> mature = new List<NetworkCandidate>();
        // int.MaxValue means no candidate is still waiting, so no countdown is sent.
        int shortestRemain = int.MaxValue;
        try
        {
            DateTime now = DateTime.Now;
            HashSet<string> aliveKeys = new HashSet<string>();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (!IsUsableInterface(nic))
                    continue;
                IPInterfaceProperties properties = nic.GetIPProperties();
                if (properties?.UnicastAddresses == null)
                    continue;

                foreach (UnicastIPAddressInformation entry in properties.UnicastAddresses)
                {
                    // Only IPv4 is used. 169.254.x.x is the self-assigned address used when DHCP
                    // gave none, so it does not identify a network.
                    if (entry.Address == null || entry.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork ||
                        entry.Address.ToString().StartsWith("169.254."))
                    {
                        continue;
                    }

                    string key = nic.Id + "|" + entry.Address.ToString();
                    aliveKeys.Add(key);
                    // A new address is never returned in the round it first appears.
                    if (!_firstSeen.ContainsKey(key))
                    {
                        _firstSeen[key] = now;
                        report("Candidate", $"New candidate {nic.Name} {entry.Address}. Waiting {CandidateStableSeconds}s to make sure the address is stable.");
                        shortestRemain = Math.Min(shortestRemain, CandidateStableSeconds);
                        continue;
                    }
                    if ((now - _firstSeen[key]).TotalSeconds < CandidateStableSeconds)
                    {
                        // Seconds are truncated. Seen 5.7s ago gives (int)5.7 = 5, so 7 remain.
                        int remain = CandidateStableSeconds - (int)(now - _firstSeen[key]).TotalSeconds;
                        shortestRemain = Math.Min(shortestRemain, remain);
                        continue;
                    }

                    // Rebuilt every round so the gateway and MAC data are current. A null result
                    // drops the candidate for this round.
                    NetworkCandidate candidate = await NetworkFingerprintManager.BuildCandidateAsync(nic, entry.Address, entry.PrefixLength);
                    if (candidate != null)
                        mature.Add(candidate);
                }
            }

            // Remove candidates that are gone, otherwise a reappearing address would look "mature" straight away.
            foreach (string key in _firstSeen.Keys.Where(item => !aliveKeys.Contains(item)).ToList())
                _firstSeen.Remove(key);
        }
        catch (Exception)
        { }

        // Report the shortest remaining stable wait as a countdown.
        if (mature.Count == 0 && shortestRemain != int.MaxValue)
        {
            // Goes to progress only and is not logged. The message is just the number of seconds.
            try { progress?.Invoke("Detecting", shortestRemain.ToString()); } catch (Exception) { }
        }
        return mature;
    }

    /// <summary>Exclude virtual adapters and interfaces that are not wired or wireless.</summary>
    private static bool IsUsableInterface(NetworkInterface nic)
    {
        try
        {
            if (nic.OperationalStatus != OperationalStatus.Up)
                return false;
            if (nic.NetworkInterfaceType != NetworkInterfaceType.Ethernet &&
                nic.NetworkInterfaceType != NetworkInterfaceType.Wireless80211)
            {
                return false;
            }
            // A card whose description contains one of these words is dropped, even when it is up
            // and wired.
            string description = (nic.Description ?? "").ToLower();
            if (description.Contains("virtual") || description.Contains("vmware") || description.Contains("hyper-v") || description.Contains("loopback"))
                return false;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Look for known devices on the segment. Tries the last known addresses directly first,
    /// and only sweeps the whole segment when they do not answer.
    /// </summary>
    private static async Task<Dictionary<string, string>> FindKnownDocksAsync(NetworkCandidate candidate, List<KnownDock> knownDocks, Action<string, string> report, CancellationToken cancellationToken)
    {
        Dictionary<string, string> hits = new Dictionary<string, string>();
        try
        {
            if (candidate.IPAddress == null)
                return hits;

            // Ethernet MAC of every known device, the key an ARP answer is matched by.
            Dictionary<string, string> knownMacs = new Dictionary<string, string>(); // MAC -> device name
            foreach (KnownDock dock in knownDocks)
            {
                string mac = ArpHelper.NormalizeMac(dock.EthernetMAC);
                if (mac.Length > 0)
                    knownMacs[mac] = dock.Name;
            }
            if (knownMacs.Count == 0)
            {
                report("Search", "No device in the database has an Ethernet MAC on record, ARP cannot identify this segment.");
                return hits;
            }

            // 1. Last known addresses.
            List<IPAddress> lastKnown = new List<IPAddress>();
            foreach (KnownDock dock in knownDocks)
            {
                // The first MaxKnownDockProbe valid IPv4 addresses in list order are taken.
                // Unparsable or IPv6 entries are skipped.
                if (IPAddress.TryParse(dock.IPAddress, out IPAddress parsed) && parsed != null &&
                    parsed.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                    lastKnown.Count < MaxKnownDockProbe)
                {
                    lastKnown.Add(parsed);
                }
            }
            if (lastKnown.Count > 0)
            {
                report("Search", $"ARP on {lastKnown.Count} last known device address(es) through {candidate.NICName}.");
                // Bound to the candidate's interface index, so the probe leaves through that card
                // only.
                Dictionary<string, string> directTable = await ArpHelper.ProbeAndReadAsync(lastKnown, candidate.InterfaceIndex, cancellationToken);
                CollectHits(directTable, knownMacs, hits, report);
                // Any direct hit skips the slower segment sweep.
                if (hits.Count > 0)
                    return hits;
            }

            // 2. The addresses moved, sweep the whole segment.
            report("Search", $"Sweeping the whole segment of {candidate.IPAddress} with ARP, the device addresses may have been changed by DHCP.");
            Dictionary<string, string> sweepTable = await ArpHelper.SweepAsync(candidate.IPAddress, candidate.PrefixLength, candidate.InterfaceIndex, cancellationToken);
            report("Search", $"{sweepTable.Count} host(s) answered ARP on this segment.");
            CollectHits(sweepTable, knownMacs, hits, report);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        { }
        return hits;
    }

    private static void CollectHits(Dictionary<string, string> arpTable, Dictionary<string, string> knownMacs, Dictionary<string, string> hits, Action<string, string> report)
    {
        foreach (KeyValuePair<string, string> entry in arpTable)
        {
            // The ARP table maps IP to MAC. Its MAC is compared as-is, so it must be in the form
            // NormalizeMac gives.
            if (knownMacs.ContainsKey(entry.Value))
            {
                // Keyed by IP, so one device seen at two addresses counts twice.
                hits[entry.Key] = entry.Value;
                report("Hit", $"Known device {knownMacs[entry.Value]} MAC={entry.Value} answered ARP at {entry.Key}.");
            }
        }
    }

    /// <summary>
    /// True when the candidate has the recorded address on the recorded card, matched by
    /// interface id or by the card's MAC.
    /// </summary>
    private static bool IsOriginalCardBack(RestfulAPI_SimDatabase.NetworkFingerprint baseline, NetworkCandidate candidate)
    {
        try
        {
            if (baseline == null || candidate.IPAddress == null)
                return false;
            // The address must match the recorded one exactly as text.
            if (string.IsNullOrWhiteSpace(baseline.IP) || baseline.IP != candidate.IPAddress.ToString())
                return false;
            // The interface id is tried first, and the card MAC only when the id differs or is
            // blank.
            if (!string.IsNullOrWhiteSpace(baseline.NICId) && baseline.NICId == candidate.NICId)
                return true;
            string baselineMac = ArpHelper.NormalizeMac(baseline.NICMAC);
            return baselineMac.Length > 0 && baselineMac == candidate.NICMAC;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// A network that matches the fingerprint can be taken without a positive device answer.
    /// The device may simply be powered off at this site.
    /// A weaker match is allowed when the fingerprint has no gateway MAC on record.
    /// </summary>
    private static bool CanAcceptWithoutDockHit(RestfulAPI_SimDatabase.NetworkFingerprint baseline, FingerprintMatchLevel matchLevel)
    {
        // None is never accepted and Strong always is. Other levels pass only when the baseline
        // has no gateway MAC to contradict them.
        if (baseline == null || matchLevel == FingerprintMatchLevel.None)
            return false;
        if (matchLevel == FingerprintMatchLevel.Strong)
            return true;
        return ArpHelper.NormalizeMac(baseline.GatewayMAC).Length == 0;
    }

    private static bool IsSegmentAlive(NetworkCandidate candidate)
    {
        string candidateKey = candidate.NICId + "|" + candidate.IPAddress?.ToString();
        // A candidate that was never checked counts as alive. Only a failed gateway ARP marks one
        // dead.
        return !_segmentAlive.TryGetValue(candidateKey, out bool alive) || alive;
    }

    private static bool IsIPChanged(IPAddress boundServerIP, NetworkCandidate candidate)
    {
        // When either address is unknown it counts as changed, so the caller rebinds.
        if (boundServerIP == null || candidate.IPAddress == null)
            return true;
        return boundServerIP.ToString() != candidate.IPAddress.ToString();
    }

    internal static void Log(string stage, string message)
    {
        NetworkRecoveryLog.Write(stage, message);
    }
}
