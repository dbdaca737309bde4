/*
 * Marker exception Check_WebStore throws and catches for an unrecognized region letter.
 */
using System;

namespace CID_Info_Provider
{
    [Serializable]
    internal class UnknownRegionException : Exception
    {
        public UnknownRegionException()
        {
        }
    }
}
