/*
 * Checks LoginHistoryStore's short list of recent values per key and its JSON file, and
 * LoginSelectionOptions' default file and list normalisation.
 */
using Housing.Services;

namespace Housing.Tests;

public sealed class LoginStoreTests : IDisposable
{
    private readonly TempFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    [Fact]
    public void HistoryKeepsTheThreeNewestAcrossSaveAndLoad()
    {
        // The path's folder does not exist yet, so the reload below finds the history only if Save
        // creates it.
        var path = Path.Combine(_folder.Path, "Housing", "LoginHistory.json");
        var store = LoginHistoryStore.Load(path);
        // The values go in as op1, op2 and op3. OP1 then replaces op1 at the front with its new
        // casing, op4 goes in front, and the blank value is ignored. Only the three newest
        // survive: op4, OP1, op3.
        foreach (var value in new[] { "op1", "op2", "op3", "OP1", "op4", " " })
        {
            store.Remember("Operator", value);
        }
        store.Remember("LotNo", "L1");
        // Forget matches regardless of case and reports whether it removed anything.
        Assert.True(store.Forget("LotNo", "l1"));
        Assert.False(store.Forget("LotNo", "l1"));
        store.Save();

        var loaded = LoginHistoryStore.Load(path);
        Assert.Equal(["op4", "OP1", "op3"], loaded.GetValues("Operator"));
        Assert.Empty(loaded.GetValues("LotNo"));
    }

    [Fact]
    public void CorruptHistoryFileGivesEmptyHistory()
    {
        // Unparsable JSON loads as an empty history rather than throwing.
        var path = _folder.Write("LoginHistory.json", "{ not json");
        Assert.Empty(LoginHistoryStore.Load(path).GetValues("Operator"));
    }

    [Fact]
    public void SelectionOptionsWriteTheDefaultFileWhenMissingAndNormaliseLists()
    {
        var path = Path.Combine(_folder.Path, "options", "LoginSelectionOptions.json");
        // A missing options file is written with defaults, creating its folder.
        var defaults = LoginSelectionOptions.Load(path);
        Assert.True(File.Exists(path));
        Assert.Equal("su", Assert.Single(defaults.LoginAccounts).Id);
        Assert.Equal(["AMO", "ABC"], defaults.Makers);
        Assert.Equal([""], defaults.Variant1Values);

        // Keys match regardless of case. Ids are trimmed, and a repeat id differing only in case
        // keeps the first, while the account with an empty password is dropped. Makers are
        // trimmed, deduplicated and stripped of blanks, Variant2Values gains a leading empty
        // entry, and an absent list is empty.
        File.WriteAllText(path, """
            {"LOGINACCOUNTS":[{"id":" a1 ","password":"p"},{"id":"A1","password":"q"},{"id":"b","password":""}],
             "makers":[" X ","x",""], "variant2Values":["V"]}
            """);
        var options = LoginSelectionOptions.Load(path);
        Assert.Equal(new LoginAccountOption("a1", "p"), Assert.Single(options.LoginAccounts));
        Assert.Equal(["X"], options.Makers);
        Assert.Equal(["", "V"], options.Variant2Values);
        Assert.Empty(options.Models);
    }
}
