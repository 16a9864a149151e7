/*
 * Mutable one-way mapping from origin items to destination items, exposing a FactoryDelegate that
 * builds a destination from an origin; pairs are added singly or as parallel collections, removed
 * and looked up by origin only, or all cleared.
 */
using System;
using System.Collections.Generic;

namespace BrinoZo
{
    /// <summary>
    /// MUTABLE
    /// </summary>
    public interface IOriginToDestinationMapper<TOrigin, TDestination>
    {
        void AddOriginToDestination(TOrigin originItem, TDestination destinationItem);
        void AddOriginToDestinationRange(ICollection<TOrigin> sourceItems, ICollection<TDestination> destinationItem);
        void RemoveOrigin(TOrigin removedItem);
        Func<TOrigin, TDestination> FactoryDelegate { get; }
        TDestination GetDestinationFromOrigin(TOrigin originItem);
        void Clear();
    }
}
