/*
 * Finds the DbProviderFactory for a connection's runtime type by reflecting over that type's
 * assembly, and caches the result per type in a shared dictionary. The public method checks the
 * cache under a lock, runs the scan outside the lock, then checks again under the lock, so threads
 * racing on the same type all return the first instance stored.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Reflection;

namespace IvyOrm
{
	public static class GetFactoryExtension
	{
		/// <summary>
		/// Entries are never removed, and failed lookups are not stored, so a type with no usable
		/// factory is scanned again on every call.
		/// </summary>
		private static Dictionary<Type, DbProviderFactory> getFactoryCache = new Dictionary<Type, DbProviderFactory>();

		public static DbProviderFactory GetFactory(this DbConnection connection)
		{
			if (connection == null)
			{
				throw new ArgumentNullException("connection");
			}

			Type connectionType = connection.GetType();

			DbProviderFactory factory;
			// The read takes the lock too, so a concurrent Add can't race with it; the lookup
			// below repeats under the lock.
			lock(getFactoryCache)
			{
				if (getFactoryCache.TryGetValue(connectionType,out factory))
				{
					return factory;
				}
			}
			
			factory = GetFactory(connectionType);

			lock(getFactoryCache)
			{
				// Another thread may have finished the same scan in the meantime; returning its
				// entry keeps one factory per type and avoids Add throwing on a duplicate key.
				if (getFactoryCache.ContainsKey(connectionType))
				{
					return getFactoryCache[connectionType];
				}

				getFactoryCache.Add(connectionType, factory);

				return factory;
			}
		}

		/// <summary>
		/// A candidate must share the connection type's namespace, derive from DbProviderFactory,
		/// expose a public static Instance field and carry no ObsoleteAttribute, including
		/// inherited ones. Anything other than exactly one candidate throws NotSupportedException.
		/// </summary>
		private static DbProviderFactory GetFactory(Type connectionType)
		{
			Assembly assembly = connectionType.Assembly;


			var factories = (from t in assembly.GetTypes()
							 where
							 	t.Namespace == connectionType.Namespace &&
							 	typeof (DbProviderFactory).IsAssignableFrom(t) &&
							 	t.GetField("Instance", BindingFlags.Static | BindingFlags.Public) != null &&
							 	!t.GetCustomAttributes(typeof (ObsoleteAttribute), true).Any()
							 select t).ToList();

			if (factories.Count == 0)
			{
				throw new NotSupportedException("Unable to identify " + typeof(DbProviderFactory).Name + " for " + connectionType.FullName + ", no factories found");
			}

			if (factories.Count > 1)
			{
				throw new NotSupportedException("Unable to identify " + typeof(DbProviderFactory).Name + " for " + connectionType.FullName + ", multiple factories found");
			}

			Type factoryType = factories[0];

			FieldInfo instanceField = factoryType.GetField("Instance", BindingFlags.Static | BindingFlags.Public);

			DbProviderFactory value = instanceField.GetValue(null) as DbProviderFactory;

			if (value == null)
			{
				throw new NotSupportedException("Invalid factory for " + connectionType.FullName + ", " + factoryType.FullName + ".Instance returned null");
			}

			return value;
		}
	}
}
