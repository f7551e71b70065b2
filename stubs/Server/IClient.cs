// Stand-in plumbing: the interface through which the host drives one player's game, which lives
// in that player's own load context.
namespace Server;

public interface IClient
{
    // One frame of 0.1 s of game time.
    void Frame();

    // Runs one per-player verb (see the host's commands) and returns what it prints.
    string Do(string verb, string[] args);

    // Leaves the server; the client runs no more frames.
    void Quit();
}
