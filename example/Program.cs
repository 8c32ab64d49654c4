using UnityEngine;

// The host's part of the game: loads "the scene" (one GameObject carrying GameController) and runs the player loop
// until Application.Quit.
public static class Program
{
    public static void Main()
    {
        EngineHost.LoadScene(() => new GameObject("GameController").AddComponent<GameController>());
        EngineHost.Run();
    }
}
