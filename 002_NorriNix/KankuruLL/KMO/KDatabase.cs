using System;
using System.Data;
using Microsoft.SqlServer.Management.Smo;

namespace KMO
{
    /// <summary>
    /// Aides SMO et vues système au niveau d'une base.
    /// </summary>
    public static class KDatabase
    {
    }
}
