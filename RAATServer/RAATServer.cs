using System;

namespace Eldelin {
    public static class RAATServer {
        // The loopback port that clients hold open to keep the server running.
        public const int RefCountPort = 9201;

        public static readonly Guid ServiceId = new Guid("5b0c2a3e-7f41-4d6a-9c1e-2f8b6d4a0e17");
    }
}
