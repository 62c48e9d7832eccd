/*
 * Opens instrument sessions through the VISA COM library, loaded late by ProgID, and sends SCPI
 * text commands over them. A caller gets a client either by naming a resource or by automatic
 * search. The search lists every instrument resource, opens each in sorted order, asks it for
 * `*IDN?` and keeps the first whose reply contains any given keyword. Public async methods run the
 * blocking COM calls on the thread pool, and Dispose closes the session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Housing.Services;

public sealed class VisaScpiClient : IScpiClient, IDisposable
{
    /// <summary>
    /// The FormattedIO488 object bound to the open session, reached through late-bound dynamic
    /// calls.
    /// </summary>
    private readonly dynamic _io;

    private VisaScpiClient(dynamic io, string resourceName)
    {
        _io = io;
        ResourceName = resourceName;
    }

    public string ResourceName { get; }

    public static Task<VisaScpiClient> OpenAsync(string resourceName, int timeoutMilliseconds)
    {
        return Task.Run(() => Open(resourceName, timeoutMilliseconds));
    }

    /// <summary>
    /// A non-blank resourceName always wins, and idnMatches is then ignored.
    /// </summary>
    public static Task<VisaScpiClient> OpenMatchingAsync(string resourceName, IEnumerable<string> idnMatches, int timeoutMilliseconds)
    {
        if (!string.IsNullOrWhiteSpace(resourceName))
        {
            return OpenAsync(resourceName, timeoutMilliseconds);
        }

        return Task.Run(() => OpenFirstMatching(idnMatches, timeoutMilliseconds));
    }

    private static VisaScpiClient Open(string resourceName, int timeoutMilliseconds)
    {
        if (string.IsNullOrWhiteSpace(resourceName))
        {
            throw new InvalidOperationException("장비 VISA Resource 값을 확인하세요.");
        }

        var (resourceManagerType, formattedIoType) = GetVisaComTypes();
        dynamic resourceManager = Activator.CreateInstance(resourceManagerType)!;
        return OpenResource(resourceManager, formattedIoType, resourceName.Trim(), timeoutMilliseconds);
    }

    private static VisaScpiClient OpenFirstMatching(IEnumerable<string> idnMatches, int timeoutMilliseconds)
    {
        string[] tokens = NormalizeIdnMatches(idnMatches);
        var (resourceManagerType, formattedIoType) = GetVisaComTypes();
        dynamic resourceManager = Activator.CreateInstance(resourceManagerType)!;
        dynamic resources = FindResourceNames(resourceManager);

        // `resources` is the string array from FindResourceNames.
        if (resources.Length == 0)
        {
            throw new InvalidOperationException("VISA 장비를 찾을 수 없습니다. USB/LAN 장비 연결과 VISA 드라이버 설치를 확인하세요.");
        }

        var results = new List<string>();
        foreach (var resource in resources)
        {
            VisaScpiClient? client = null;
            try
            {
                client = OpenResource(resourceManager, formattedIoType, resource, timeoutMilliseconds);
                string idn = client.Query("*IDN?");
                results.Add(string.Format("{0}: {1}", resource, idn));
                // With no keywords, the first resource that answers `*IDN?` is returned. Matching
                // is a case-insensitive substring test against the whole reply.
                if (tokens.Length == 0 || tokens.Any(token => idn.Contains(token, StringComparison.OrdinalIgnoreCase)))
                {
                    return client;
                }
            }
            catch (Exception ex)
            {
                results.Add(string.Format("{0}: {1}", resource, ex.Message));
            }

            // Closes sessions that did not match, and sessions whose query threw after opening. If
            // OpenResource itself threw, client is still null.
            client?.Dispose();
        }

        string keywords = tokens.Length == 0 ? string.Empty : " IDN 키워드: " + string.Join(", ", tokens) + ".";
        // Each entry is "resource: reply" or "resource: error message", so the exception shows
        // what every probed resource answered.
        string details = results.Count == 0 ? string.Empty : " 확인 결과: " + string.Join(" / ", results);
        throw new InvalidOperationException("VISA 장비 자동 검색 실패." + keywords + details);
    }

    private static (Type ResourceManagerType, Type FormattedIoType) GetVisaComTypes()
    {
        // Each COM class is looked up under two ProgIDs, and the second is used only when the
        // first is not registered.
        Type? resourceManagerType = Type.GetTypeFromProgID("VISA.GlobalRM") ?? Type.GetTypeFromProgID("VisaComLib.ResourceManager");
        Type? formattedIoType = Type.GetTypeFromProgID("VISA.FormattedIO488") ?? Type.GetTypeFromProgID("VisaComLib.FormattedIO488");
        if (resourceManagerType == null || formattedIoType == null)
        {
            throw new InvalidOperationException("VISA 라이브러리를 찾을 수 없습니다. Keysight IO Libraries 또는 NI-VISA 설치가 필요합니다.");
        }

        return (resourceManagerType, formattedIoType);
    }

    private static VisaScpiClient OpenResource(dynamic resourceManager, Type formattedIoType, string resourceName, int timeoutMilliseconds)
    {
        dynamic session = resourceManager.Open(resourceName);
        try
        {
            // If the session rejects the timeout, the error is swallowed and the session keeps its
            // own default timeout.
            session.Timeout = timeoutMilliseconds;
        }
        catch
        {
        }

        dynamic formattedIo = Activator.CreateInstance(formattedIoType)!;
        formattedIo.IO = session;
        return new VisaScpiClient(formattedIo, resourceName);
    }

    private static string[] FindResourceNames(dynamic resourceManager)
    {
        // The patterns overlap, because "?*INSTR" also matches every USB, TCPIP, GPIB and ASRL
        // name. The case-insensitive set removes those duplicates and fixes the alphabetical
        // probing order. A pattern that throws, for example when nothing matches, is skipped.
        var resourceNames = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string pattern in new[] { "?*INSTR", "USB?*INSTR", "TCPIP?*INSTR", "GPIB?*INSTR", "ASRL?*INSTR" })
        {
            try
            {
                AddResourceNames(resourceNames, resourceManager.FindRsrc(pattern));
            }
            catch
            {
            }
        }

        return resourceNames.ToArray();
    }

    private static void AddResourceNames(ISet<string> resourceNames, object? value)
    {
        switch (value)
        {
            case null:
                return;
            // This case must come before IEnumerable, since a string is itself enumerable and
            // would otherwise be added one character at a time.
            case string text:
                AddResourceName(resourceNames, text);
                return;
            case IEnumerable items:
                foreach (object? item in items)
                {
                    AddResourceName(resourceNames, item?.ToString());
                }
                return;
            default:
                AddResourceName(resourceNames, value.ToString());
                return;
        }
    }

    private static void AddResourceName(ISet<string> resourceNames, string? resourceName)
    {
        if (!string.IsNullOrWhiteSpace(resourceName))
        {
            resourceNames.Add(resourceName.Trim());
        }
    }

    /// <summary>
    /// Splits each entry on commas and semicolons, then drops blank pieces. For example, ["ABC,
    /// 123;"] becomes ["ABC", "123"].
    /// </summary>
    private static string[] NormalizeIdnMatches(IEnumerable<string> idnMatches)
    {
        return idnMatches
            .SelectMany(value => value.Split(new[] { ',', ';' }))
            .Select(value => value.Trim())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToArray();
    }

    public Task SendAsync(string command)
    {
        return Task.Run(() => Send(command));
    }

    public Task<string> QueryAsync(string command)
    {
        return Task.Run(() => Query(command));
    }

    private void Send(string command)
    {
        // The command is trimmed and one newline terminator is added, so callers need not supply
        // their own.
        _io.WriteString(command.Trim() + "\n", true);
    }

    private string Query(string command)
    {
        Send(command);
        // Trim removes the terminator from the instrument's reply. A query with no reply blocks
        // until the session timeout.
        return ((string)_io.ReadString()).Trim();
    }

    public void Dispose()
    {
        try
        {
            // Closes the session through the formatted I/O object's IO property. Errors are
            // swallowed, so a second Dispose does not throw.
            _io.IO.Close();
        }
        catch
        {
        }
    }
}
