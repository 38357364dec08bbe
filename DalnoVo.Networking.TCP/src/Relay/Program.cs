namespace DalnoVo.Networking.TCP.Relay {
    public static class Program {
        /// <summary>
        /// Starts the relay server; port, timeout and logging come from RELAY_PORT, RELAY_TIMEOUT and RELAY_LOG_TO_DISK
        /// </summary>
        public static void Main() {
            new Server();
        }
    }
}
