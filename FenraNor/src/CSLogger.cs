/*
 * Exposes one shared instance through Instance; Warn passes the message on to the CLI logger,
 * while Init, Write and Destroy have empty bodies.
 */
namespace FenraNor
{
	public class CSLogger
	{
		protected static CSLogger _instance = new CSLogger();

		public static CSLogger Instance
		{
			get
			{
				return _instance;
			}
		}

		public void Warn(string message)
		{
			CLIInfinity.CLILogger.Warn(message);
		}

		public void Init(string fileName)
		{
		}

		public void Write(string log)
		{
		}

		public void Destroy()
		{
		}
	}
}
