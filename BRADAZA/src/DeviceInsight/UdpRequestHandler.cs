/*
 * Tells the ZSTP server which user and device are on this network: UdpSend sends the user id and
 * the device's node UUID in one UDP datagram (JSON) to ZSTP_SERVER:ZSTP_PORT. A failed send is
 * only logged.
 */
using BRADAZA.Core.Helpers;
using Newtonsoft.Json;
using NLog;
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace BRADAZA.DeviceInsight
{
    public class UdpRequestHandler
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private readonly string _userUId;
        private readonly string _nodeUUID;

        public UdpRequestHandler(string userUId, string nodeUUID)
        {
            _userUId = userUId;
            _nodeUUID = nodeUUID;
        }

        public void UdpSend()
        {
            try
            {
                var server = ConfigHelper.GetByKey("ZSTP_SERVER");
                var port = int.Parse(ConfigHelper.GetByKey("ZSTP_PORT"));
                // Same short key for the device id as the ZSTP requests use.
                var payload = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { uid = _userUId, did = _nodeUUID }));
                using (var udpClient = new UdpClient())
                {
                    udpClient.Send(payload, payload.Length, server, port);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "[UDP_Request] send UDP request occur an error");
            }
        }

        /// <summary>
        /// Writes the message only when the environment string is one of the entries in BETA_ENVS.
        /// </summary>
        public static void BetaEnvLog(string message)
        {
            var ADMIN_SERVER_ENV = "prod";
            var BETA_ENVS = new[] { "beta", "alpha" };
            if (BETA_ENVS.Contains(ADMIN_SERVER_ENV))
            {
                logger.Info("[Trace] " + message);
            }
        }
    }
}
