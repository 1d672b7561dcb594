/*
 * Declares two enums: a connection's mode and the stage of its lifecycle.
 */
using System;
using System.Management;

namespace MelneVia.DorviRia
{
    enum ConnectionMode
    {
        Normal,
        Console
    }

    enum ConnectionState
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting
    }
}
