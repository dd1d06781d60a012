/*
 * Routes command output through a swappable writer. Capture must run once, before anything else
 * replaces Console.Out: it re-reads Console.Out, so a second call would store the null writer as
 * Out. Redirect swaps Out and returns a handle that restores the previous writer.
 */
namespace GeoConverterJP.Ugc;

/// Commands write their result to Out. Capture keeps the real stdout here and silences
/// Console.Out, so stray console output can't mix into the result. Silencing a command's
/// own writes means wrapping it in `using var _ = UgcConsole.Redirect(TextWriter.Null);`.
public static class UgcConsole
{
	public static TextWriter Out
	{
		get;
		private set;
	} = Console.Out;

	/// Keeps the current stdout in Out and sends Console.Out to a null writer.
	public static void Capture()
	{
		Out = Console.Out;
		Console.SetOut(TextWriter.Null);
	}

	/// Writes inside the scope go to `w` instead of Out. Nests: disposing
	/// restores whatever was active before, not Console.Out unconditionally.
	public static IDisposable Redirect(TextWriter w)
	{
		TextWriter before = Out;
		Out = w;
		// Each handle remembers the writer it replaced, so nested redirects must be disposed in
		// reverse order or a stale writer is restored.
		return new Restore(() =>
		{
			Out = before;
		});
	}

	private sealed class Restore(Action a) : IDisposable
	{
		public void Dispose() => a();
	}
}
