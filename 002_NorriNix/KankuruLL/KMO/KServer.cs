using System;
using System.Data;
using Microsoft.SqlServer.Management.Smo;

namespace KMO
{
    /// <summary>
    /// Aides SMO et vues système au niveau de l'instance.
    /// </summary>
    public static class KServer
    {
    }
}
