/*
 * Sends SCPI commands to an instrument and returns query replies as text.
 */
namespace Housing.Services;

public interface IScpiClient : IDisposable
{
    Task SendAsync(string command);
    Task<string> QueryAsync(string command);
}
