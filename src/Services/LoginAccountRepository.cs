/*
 * Checks an operator login by calling a configured stored procedure with the operator ID, password
 * and process name, and reads its single scalar result as yes or no. Connection details come from
 * the database settings. The procedure and process names come from the login settings. Each check
 * opens its own connection.
 */
using Microsoft.Data.SqlClient;

namespace Housing.Services;

public sealed class LoginAccountRepository
{
    private readonly DatabaseSettings _databaseSettings;
    private readonly LoginSettings _loginSettings;

    public LoginAccountRepository(DatabaseSettings databaseSettings, LoginSettings loginSettings)
    {
        _databaseSettings = databaseSettings;
        _loginSettings = loginSettings;
    }

    public async Task<bool> ExistsAsync(string loginId, string password)
    {
        using var connection = new SqlConnection(CreateConnectionString());
        using var command = connection.CreateCommand();
        command.CommandType = System.Data.CommandType.StoredProcedure;
        // GetProcedureName throws InvalidOperationException for a malformed name, and that happens
        // before the connection is opened.
        command.CommandText = _loginSettings.GetProcedureName();
        command.Parameters.Add(new SqlParameter("@Operator", System.Data.SqlDbType.NVarChar, 10) { Value = loginId });
        command.Parameters.Add(new SqlParameter("@Password", System.Data.SqlDbType.NVarChar, 50) { Value = password });
        command.Parameters.Add(new SqlParameter("@ProcessName", System.Data.SqlDbType.NVarChar, 30) { Value = _loginSettings.ProcessName });

        await connection.OpenAsync();
        var result = await command.ExecuteScalarAsync();
        // SQL bit arrives as bool, and tinyint and int arrive as byte and int. Any other type goes
        // through Convert.ToInt32, so a decimal 1 or the string "1" counts as true. Only the value
        // 1 is true: 2 returns false. No row (null) or DBNull returns false, while a non-numeric
        // string makes Convert.ToInt32 throw.
        return result switch
        {
            bool flag => flag,
            byte value => value == 1,
            int value => value == 1,
            _ => result is not null and not DBNull && Convert.ToInt32(result) == 1
        };
    }

    /// <summary>
    /// Ip, Database and DbId must be non-blank or this throws; DbPw may be empty.
    /// </summary>
    private string CreateConnectionString()
    {
        if (string.IsNullOrWhiteSpace(_databaseSettings.Ip)
            || string.IsNullOrWhiteSpace(_databaseSettings.Database)
            || string.IsNullOrWhiteSpace(_databaseSettings.DbId))
        {
            throw new InvalidOperationException("Check Database.ini IP, Database, and DbId values.");
        }

        var builder = new SqlConnectionStringBuilder
        {
            DataSource = _databaseSettings.Ip,
            InitialCatalog = _databaseSettings.Database,
            UserID = _databaseSettings.DbId,
            Password = _databaseSettings.DbPw,
            Encrypt = _databaseSettings.Encrypt,
            TrustServerCertificate = _databaseSettings.TrustServerCertificate,
            ConnectTimeout = _databaseSettings.Timeout
        };
        return builder.ConnectionString;
    }
}
