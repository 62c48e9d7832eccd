// Stand-in for the line's SQL Server database, which test machines lack: the dbo.Housing_Assembly
// table keyed by IC_SN and the operator table in memory, with a small interpreter for the T-SQL
// statement forms the project sends (UPDATE ... SET ... WHERE, INSERT INTO ... VALUES,
// IF @@ROWCOUNT, BEGIN/END, transactions) and the dbo.CheckOperator procedure. A statement of any
// other form is refused with an error, as an unknown statement is.
using System.Text.RegularExpressions;

namespace Housing.Stubs;

public sealed class HousingDatabase
{
    public const byte InsertCommand = 0xC3;
    public const byte UpdateCommand = 0xC5;

    private static readonly string[] Columns =
    [
        "IC_SN", "PCB_Barcode", "Maker", "Model", "Variant_1", "Variant_2", "Operator", "Production_Date", "Line",
        "Lot_No", "Jig_No", "PT_Vol_1", "PT_Current_1", "Result", "Spare_1", "Spare_2", "Spare_3", "Spare_4"
    ];

    private readonly object _sync = new();
    private readonly List<(string Operator, string Password, string ProcessName)> _operators = [];
    private Dictionary<string, Dictionary<string, object?>> _rows = new(StringComparer.OrdinalIgnoreCase);

    public int RowCount
    {
        get
        {
            lock (_sync)
            {
                return _rows.Count;
            }
        }
    }

    /// <summary>
    /// The stored row for an IC serial, every column by name (null where nothing was stored).
    /// </summary>
    public IReadOnlyDictionary<string, object?>? Row(string icSn)
    {
        lock (_sync)
        {
            return _rows.TryGetValue(icSn, out var row) ? new Dictionary<string, object?>(row, StringComparer.OrdinalIgnoreCase) : null;
        }
    }

    public void AddOperator(string operatorId, string password, string processName)
    {
        lock (_sync)
        {
            _operators.Add((operatorId, password, processName));
        }
    }

    /// <summary>
    /// dbo.CheckOperator: 1 when the operator, password and process are in the operator table.
    /// Operator and process compare without case, as the default collation does; the password
    /// column is case-sensitive.
    /// </summary>
    public int CheckOperator(IReadOnlyDictionary<string, object?> parameters)
    {
        string Get(string name) => parameters.TryGetValue(name, out var value)
            ? value as string ?? string.Empty
            : throw new SqlStandInException(201, $"Procedure or function 'CheckOperator' expects parameter '{name}', which was not supplied.");

        var (operatorId, password, processName) = (Get("@Operator"), Get("@Password"), Get("@ProcessName"));
        lock (_sync)
        {
            return _operators.Any(row => row.Operator.Equals(operatorId, StringComparison.OrdinalIgnoreCase)
                && row.Password == password
                && row.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase)) ? 1 : 0;
        }
    }

    /// <summary>
    /// Runs a batch and returns the row count of each UPDATE or INSERT that ran, with its command
    /// code. An error inside an open transaction with XACT_ABORT ON rolls the batch back.
    /// </summary>
    public List<(byte Command, int Count)> Execute(string sql, IReadOnlyDictionary<string, object?> parameters)
    {
        lock (_sync)
        {
            var batch = new Batch(this, Tokenize(sql), parameters);
            try
            {
                batch.Run();
                return batch.Counts;
            }
            catch (SqlStandInException) when (batch.Snapshot is not null && batch.XactAbort)
            {
                _rows = batch.Snapshot;
                throw;
            }
        }
    }

    private static List<string> Tokenize(string sql)
    {
        return Regex.Matches(sql, @"--[^\n]*|\[[^\]]*\]|@@?\w+|N?'(?:[^']|'')*'|\d+(?:\.\d+)?|\w+|\S")
            .Select(match => match.Value)
            .Where(token => !token.StartsWith("--", StringComparison.Ordinal))
            .ToList();
    }

    private sealed class Batch(HousingDatabase database, List<string> tokens, IReadOnlyDictionary<string, object?> parameters)
    {
        private int _position;
        private int _rowCount;

        public List<(byte Command, int Count)> Counts { get; } = [];
        public Dictionary<string, Dictionary<string, object?>>? Snapshot { get; private set; }
        public bool XactAbort { get; private set; }

        public void Run()
        {
            while (_position < tokens.Count)
            {
                if (!Accept(";"))
                {
                    Statement(run: true);
                }
            }
        }

        private void Statement(bool run)
        {
            var keyword = Next().ToUpperInvariant();
            switch (keyword)
            {
                case "SET":
                    Expect("XACT_ABORT");
                    var on = Next().ToUpperInvariant() == "ON";
                    XactAbort = run ? on : XactAbort;
                    break;
                case "BEGIN" when Accept("TRANSACTION") || Accept("TRAN"):
                    // A nested BEGIN TRAN replaces the copy here, unlike SQL Server, which only
                    // raises the transaction count and keeps the outer starting point.
                    Snapshot = run ? database._rows.ToDictionary(row => row.Key, row => new Dictionary<string, object?>(row.Value, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase) : Snapshot;
                    break;
                case "BEGIN":
                    while (!Accept("END"))
                    {
                        if (!Accept(";"))
                        {
                            Statement(run);
                        }
                    }
                    break;
                case "COMMIT":
                    // A bare COMMIT is refused here, unlike SQL Server, where TRAN or TRANSACTION
                    // after COMMIT is optional.
                    if (!Accept("TRANSACTION") && !Accept("TRAN"))
                    {
                        throw Syntax(Peek());
                    }
                    Snapshot = run ? null : Snapshot;
                    break;
                case "IF":
                    Expect("@@ROWCOUNT");
                    Expect("=");
                    var expected = int.Parse(Next());
                    // @@ROWCOUNT here is only the count of the last UPDATE or INSERT that ran;
                    // SET, BEGIN TRAN and COMMIT leave it unchanged, while SQL Server resets it to
                    // 0 after them.
                    Statement(run && _rowCount == expected);
                    break;
                case "UPDATE":
                    Update(run);
                    break;
                case "INSERT":
                    Insert(run);
                    break;
                default:
                    throw Syntax(keyword);
            }
        }

        private void Update(bool run)
        {
            Table();
            // Table hints in WITH (...) are read past and have no effect, where SQL Server applies
            // them.
            if (Accept("WITH"))
            {
                Expect("(");
                while (Next() != ")")
                {
                }
            }

            Expect("SET");
            var assignments = new List<(string Column, object? Value)>();
            do
            {
                var column = Column();
                Expect("=");
                assignments.Add((column, Value()));
            }
            while (Accept(","));

            Expect("WHERE");
            var whereColumn = Column();
            Expect("=");
            var whereValue = Value();
            if (!run)
            {
                return;
            }

            var matches = database._rows.Values.Where(row => Same(row[whereColumn], whereValue)).ToList();
            foreach (var row in matches)
            {
                foreach (var (column, value) in assignments)
                {
                    row[column] = value;
                }
            }

            _rowCount = matches.Count;
            Counts.Add((UpdateCommand, matches.Count));
        }

        private void Insert(bool run)
        {
            Expect("INTO");
            Table();
            var columns = List(Column);
            Expect("VALUES");
            var values = List(Value);
            if (columns.Count != values.Count)
            {
                throw new SqlStandInException(109, "There are more columns in the INSERT statement than values specified in the VALUES clause.");
            }

            if (!run)
            {
                return;
            }

            var row = Columns.ToDictionary(column => column, _ => (object?)null, StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < columns.Count; index++)
            {
                row[columns[index]] = values[index];
            }

            if (row["IC_SN"] is not string key)
            {
                throw new SqlStandInException(515, "Cannot insert the value NULL into column 'IC_SN', table 'dbo.Housing_Assembly'; column does not allow nulls. INSERT fails.");
            }

            if (database._rows.ContainsKey(key))
            {
                throw new SqlStandInException(2627, $"Violation of PRIMARY KEY constraint 'PK_Housing_Assembly'. Cannot insert duplicate key in object 'dbo.Housing_Assembly'. The duplicate key value is ({key}).");
            }

            database._rows[key] = row;
            _rowCount = 1;
            Counts.Add((InsertCommand, 1));
        }

        private List<T> List<T>(Func<T> item)
        {
            Expect("(");
            var items = new List<T> { item() };
            while (Accept(","))
            {
                items.Add(item());
            }

            Expect(")");
            return items;
        }

        private void Table()
        {
            var name = Name(Next());
            if (Accept("."))
            {
                if (!name.Equals("dbo", StringComparison.OrdinalIgnoreCase))
                {
                    throw new SqlStandInException(208, $"Invalid object name '{name}.{Name(Peek())}'.");
                }

                name = Name(Next());
            }

            if (!name.Equals("Housing_Assembly", StringComparison.OrdinalIgnoreCase))
            {
                throw new SqlStandInException(208, $"Invalid object name '{name}'.");
            }
        }

        private string Column()
        {
            var name = Name(Next());
            return Columns.FirstOrDefault(column => column.Equals(name, StringComparison.OrdinalIgnoreCase))
                ?? throw new SqlStandInException(207, $"Invalid column name '{name}'.");
        }

        private object? Value()
        {
            var token = Next();
            if (token.StartsWith('@'))
            {
                return parameters.TryGetValue(token, out var value)
                    ? value
                    : throw new SqlStandInException(137, $"Must declare the scalar variable \"{token}\".");
            }

            if (token.Equals("NULL", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            if (token.EndsWith('\'') && token.Length > 1)
            {
                return token[(token.IndexOf('\'') + 1)..^1].Replace("''", "'");
            }

            // Numeric literals all become decimal here, whole numbers such as 5 too, where SQL
            // Server types those as int.
            return decimal.TryParse(token, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var number)
                ? number
                : throw Syntax(token);
        }

        private static bool Same(object? left, object? right)
        {
            return left is string leftText && right is string rightText
                ? leftText.Equals(rightText, StringComparison.OrdinalIgnoreCase)
                : left is not null && left.Equals(right);
        }

        private static string Name(string token) => token.StartsWith('[') ? token[1..^1] : token;

        private string Peek() => _position < tokens.Count ? tokens[_position] : string.Empty;

        private string Next()
        {
            if (_position >= tokens.Count)
            {
                throw new SqlStandInException(102, "Incorrect syntax near the end of the batch.");
            }

            return tokens[_position++];
        }

        private bool Accept(string token)
        {
            if (!Peek().Equals(token, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            _position++;
            return true;
        }

        private void Expect(string token)
        {
            if (!Accept(token))
            {
                throw Syntax(Peek());
            }
        }

        private static SqlStandInException Syntax(string token) => new(102, $"Incorrect syntax near '{token}'.");
    }
}

/// <summary>
/// A server error with its SQL Server number, sent to the client as an ERROR token.
/// </summary>
public sealed class SqlStandInException(int number, string message) : Exception(message)
{
    public int Number { get; } = number;
}
