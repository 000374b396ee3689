// Does the engine's part: creates the GameUpdater and calls its private Start().
using System.Reflection;

GameUpdater updater = new GameUpdater();
updater.repoURL = args[0];
typeof(GameUpdater).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(updater, null);
