using Brimerel.Prometheus.Cmd.Net.Base;

namespace Brimerel.Prometheus.Cmd
{
	/// <summary>
	/// Implementations turn incoming network data into queued commands and add their own replies to
	/// outgoing data.
	/// </summary>
	public interface ICommandInterpreter
	{
        /// <summary>
        /// publishes a command from the network to the command queue
        /// conversion is dependant of the commands
        /// </summary>
        /// <param name="input"></param>
        void NetToCmd(ReadNetworkData input);

        /// <summary>
        /// puts all custom replies to a command into the output queue
        /// </summary>
        /// <param name="output"></param>
        /// <param name="errorDescription"></param>
        void NetAcknowledgement(SendNetworkData output, string errorDescription);
	}
}
