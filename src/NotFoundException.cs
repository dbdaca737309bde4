/*
 * Marker exception Check_WebStore throws and catches when no store endpoint answers.
 */
using System;

namespace CID_Info_Provider
{
    [Serializable]
    internal class NotFoundException : Exception
    {
        public NotFoundException()
        {
        }
    }
}
