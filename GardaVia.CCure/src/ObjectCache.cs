using System;
using System.Collections.Concurrent;

namespace GardaVia.CCure;

	/// <summary>
	/// This class provides a default caching mechanism for the CCure2 SDK - this is only present as an example.
	/// Implementations using the library should provide their own caching mechanisms, as this will help
	/// provide better performance.
	/// 
	/// THIS IS NOT CLUSTER READY.
	/// </summary>
internal static class ObjectCache
{
	/// <summary>
	/// Cache key for a reader looked up by door and travel direction. Door GUIDs compare without
	/// regard to case, so "ABC" and "abc" with the same direction map to one entry.
	/// </summary>
	private struct DoorReaderKey
	{
		internal DoorReaderKey(string doorGuid, AccessDirection direction)
		{
			DoorGuid = doorGuid;
			DoorAccessDirection = direction;
		}

		internal string DoorGuid { get; }
		internal AccessDirection DoorAccessDirection { get; }

		/// <summary>
		/// The hash uses the GUID as given, so two keys that differ only in case can hash apart
		/// even though Equals calls them equal.
		/// </summary>
		public override int GetHashCode()
		{
			return HashCode.Combine(DoorGuid, DoorAccessDirection);
		}

		public override bool Equals(object obj)
		{
			if (obj is DoorReaderKey key)
			{
				return key.DoorGuid.Equals(DoorGuid, StringComparison.OrdinalIgnoreCase) &&
				       key.DoorAccessDirection == DoorAccessDirection;
			}

			return false;
		}
	}

	/// <summary>
	/// Each map lives for the whole process and is never trimmed, so entries last until the process
	/// ends and every instance shares them.
	/// </summary>
	private static readonly ConcurrentDictionary<DoorReaderKey, Reader> _readerMap =
		new ConcurrentDictionary<DoorReaderKey, Reader>();

	private static readonly ConcurrentDictionary<ObjectKey, object> _objectIdMap =
		new ConcurrentDictionary<ObjectKey, object>();

	private static readonly ConcurrentDictionary<string, long> _guidToObjectIdMap =
		new ConcurrentDictionary<string, long>();

	/// <summary>
	/// Values of any type share one map keyed by GUID string, so a later set under the same GUID
	/// replaces an object of another type.
	/// </summary>
	private static readonly ConcurrentDictionary<string, object> _guidToObjectMap = new ConcurrentDictionary<string, object>();

	internal static Reader? GetCachedReader(string doorGuid, AccessDirection direction)
	{
		if (_readerMap.TryGetValue(new DoorReaderKey(doorGuid, direction), out var value))
		{
			return value;
		}

		return null;
	}

	internal static void SetCachedReader(string doorGuid, AccessDirection direction, Reader reader)
	{
		_readerMap.AddOrUpdate(new DoorReaderKey(doorGuid, direction), reader, (key, oldValue) => reader);
	}

	/// <summary>
	/// Adds/updates a GUID to ObjectID map entry in the cache.
	/// </summary>
	/// <param name="guid">The GUID key to cache.</param>
	/// <param name="objectId">The ObjectID of the object identified by the GUID.</param>
	internal static void CacheGuidToObjectId(string guid, long objectId)
	{
		_guidToObjectIdMap.AddOrUpdate(guid, objectId, (key, oldValue) => objectId);
	}

	/// <summary>
	/// Attempts to retrieve an ObjectID for the specified GUID from the cache.
	/// </summary>
	/// <param name="guid">The GUID to query for.</param>
	/// <returns>ObjectID for the object if found, null otherwise.</returns>
	internal static long? GetObjectIdFromGuid(string guid)
	{
		if (!_guidToObjectIdMap.TryGetValue(guid, out var value))
			return null;

		return value;
	}
	
	/// <summary>
	/// Key for objects cached by ObjectID; the type is part of the key so a Reader and a Controller
	/// with the same ObjectID never collide.
	/// </summary>
	private class ObjectKey
	{

		internal ObjectKey(long objectId, Type objectType)
		{
			ObjectId = objectId;
			ObjectType = objectType;
		}

		internal long ObjectId { get; }
		internal Type ObjectType { get; }

		public override int GetHashCode()
		{
			return HashCode.Combine(ObjectId, ObjectType);
		}

		public override bool Equals(object obj)
		{
			if (obj is not ObjectKey { } objKey)
				return false;

			return objKey.ObjectId == ObjectId && objKey.ObjectType == ObjectType;
		}
	}
	
	/// <summary>
	/// Cache/update an object by GUID.
	/// </summary>
	/// <param name="key">GUID key of object.</param>
	/// <param name="obj">Object to cache.</param>
	/// <typeparam name="T">Type of object.</typeparam>
	internal static void SetCacheObjectByGuid<T>(string key, T obj)
	{
		// Last write wins; a null value can be stored, and a later get then returns null just as
		// for a miss.
		_guidToObjectMap.AddOrUpdate(key, obj, (k, oldValue) => obj);
	}

	/// <summary>
	/// Attempts to retrieve object from cache by GUID.
	/// </summary>
	/// <param name="key">GUID of object to query for.</param>
	/// <typeparam name="T">Type of object to query for.</typeparam>
	/// <returns>Object of specified type or null if not found in cache with same GUID.</returns>
	internal static T? GetCachedObjectByGuid<T>(string key) where T : class
	{
		// A stored value of another type also yields null through the "as" cast, so callers cannot
		// tell a type mismatch from a miss.
		if (_guidToObjectMap.TryGetValue(key, out var value))
			return value as T;
		return null;
	}

	/// <summary>
	/// Cache object by ObjectID and object type. 
	/// </summary>
	/// <param name="objectId">Object ID of object to cache.</param>
	/// <param name="obj">Object to cache.</param>
	/// <typeparam name="T">Type of object to cache.</typeparam>
	internal static void SetCacheObjectByObjectId<T>(long objectId, T obj)
	{
		// The key uses the static type T, not the runtime type, so a lookup must ask for the same
		// T the value was stored under.
		_objectIdMap.AddOrUpdate(new ObjectKey(objectId, typeof(T)), obj, (key, oldValue) => obj);
	}

	/// <summary>
	/// Attempts to retrieve an object by ObjectID from the cache.
	/// </summary>
	/// <param name="objectId">Object ID to query for.</param>
	/// <typeparam name="T">Type of object to query for.</typeparam>
	/// <returns>Object of specified type or null if not found in cache with matching object ID.</returns>
	internal static T? GetCachedObjectByObjectId<T>(long objectId) where T : class
	{
		if (_objectIdMap.TryGetValue(new ObjectKey(objectId, typeof(T)), out var value))
		{
			return value as T;
		}

		return null;
	}
}
