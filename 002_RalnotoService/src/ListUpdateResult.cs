/*
 * Holds the outcome of one list update: a success flag, the merged list settings and the next
 * update time.
 */
using System;
using System.Collections.Generic;
using BellaVia.DomainAccess;

namespace RalnotoService
{
    public class ListUpdateResult
    {
        public bool UpdateSuccess;
        public List<AccessListInfo> NewAccessListSettings;
        public DateTime NextUpdateAfter;
    }
}
