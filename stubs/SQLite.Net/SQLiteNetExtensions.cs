// Stand-in for SQLiteNetExtensions: relationship attributes and the read/write of related rows, on sqlite-net-pcl.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using SQLiteNetExtensions.Attributes;

namespace SQLiteNetExtensions.Attributes
{
	[AttributeUsage(AttributeTargets.Property)]
	public class ForeignKeyAttribute : SQLite.IndexedAttribute
	{
		public Type ForeignType { get; }

		public ForeignKeyAttribute(Type foreignType)
		{
			ForeignType = foreignType;
		}
	}

	[AttributeUsage(AttributeTargets.Property)]
	public abstract class RelationshipAttribute : SQLite.IgnoreAttribute { }

	/// <summary>
	/// Unlike SQLiteNetExtensions, these relationship attributes take no inverse foreign key,
	/// inverse property or cascade options, so Read and Write find each key by its foreign type
	/// alone.
	/// </summary>
	public class OneToOneAttribute : RelationshipAttribute { }

	public class OneToManyAttribute : RelationshipAttribute { }

	public class ManyToOneAttribute : RelationshipAttribute
	{
		public string ForeignKey { get; }

		public ManyToOneAttribute(string foreignKey = null)
		{
			ForeignKey = foreignKey;
		}
	}

	public class ManyToManyAttribute : RelationshipAttribute
	{
		public Type IntermediateType { get; }

		public ManyToManyAttribute(Type intermediateType)
		{
			IntermediateType = intermediateType;
		}
	}

	public class TextBlobAttribute : RelationshipAttribute
	{
		public string TextProperty { get; }

		public TextBlobAttribute(string textProperty)
		{
			TextProperty = textProperty;
		}
	}
}

namespace SQLiteNetExtensions.Extensions
{
	public static class ReadOperations
	{
		/// <summary>
		/// The recursive flag is ignored and only the item's direct relations load, whereas
		/// SQLiteNetExtensions with recursive set also loads the related objects' own relations
		/// where cascade reads are declared.
		/// </summary>
		public static T GetWithChildren<T>(this SQLite.SQLiteConnection conn, object pk, bool recursive = false) where T : new()
		{
			var item = conn.Get<T>(pk);
			Relations.Read(conn, item);
			return item;
		}
	}

	public static class WriteOperations
	{
		public static void UpdateWithChildren(this SQLite.SQLiteConnection conn, object element)
		{
			Relations.Write(conn, element);
		}
	}

	static class Relations
	{
		static IEnumerable<(PropertyInfo Property, RelationshipAttribute Relation)> Of(Type type) =>
			type.GetProperties().Select(p => (p, p.GetCustomAttribute<RelationshipAttribute>(true))).Where(r => r.Item2 != null);

		// The property of 'type' that is a foreign key to 'target' (or one of its base types).
		static PropertyInfo ForeignKey(Type type, Type target) =>
			type.GetProperties().FirstOrDefault(p => p.GetCustomAttribute<ForeignKeyAttribute>(true)?.ForeignType.IsAssignableFrom(target) == true);

		static Type ElementType(PropertyInfo p) =>
			p.PropertyType.IsArray ? p.PropertyType.GetElementType() : p.PropertyType.IsGenericType ? p.PropertyType.GetGenericArguments()[0] : p.PropertyType;

		static object PrimaryKey(SQLite.SQLiteConnection conn, object o) => conn.GetMapping(o.GetType()).PK.GetValue(o);

		static string Column(SQLite.SQLiteConnection conn, Type type, PropertyInfo p) => conn.GetMapping(type).FindColumnWithPropertyName(p.Name).Name;

		static List<object> Where(SQLite.SQLiteConnection conn, Type type, PropertyInfo fk, object value)
		{
			var map = conn.GetMapping(type);
			return conn.Query(map, $"select * from \"{map.TableName}\" where \"{Column(conn, type, fk)}\" = ?", value);
		}

		static IList ListOf(PropertyInfo p, IEnumerable<object> items)
		{
			var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(ElementType(p)));
			foreach (var i in items)
				list.Add(i);
			if (!p.PropertyType.IsArray)
				return list;
			var array = Array.CreateInstance(ElementType(p), list.Count);
			list.CopyTo(array, 0);
			return array;
		}

		public static void Read(SQLite.SQLiteConnection conn, object owner)
		{
			var type = owner.GetType();
			var pk = PrimaryKey(conn, owner);
			foreach (var (p, rel) in Of(type))
			{
				var other = ElementType(p);
				switch (rel)
				{
					case TextBlobAttribute blob:
						var text = (string)type.GetProperty(blob.TextProperty).GetValue(owner);
						p.SetValue(owner, text == null ? null : JsonConvert.DeserializeObject(text, p.PropertyType));
						break;
					case ManyToManyAttribute many:
						var ownerKey = ForeignKey(many.IntermediateType, type);
						var otherKey = ForeignKey(many.IntermediateType, other);
						var ids = Where(conn, many.IntermediateType, ownerKey, pk).Select(i => otherKey.GetValue(i)).ToList();
						var otherMap = conn.GetMapping(other);
						p.SetValue(owner, ListOf(p, ids.Select(id => conn.Find(id, otherMap)).Where(o => o != null)));
						break;
					case ManyToOneAttribute manyToOne:
						var key = manyToOne.ForeignKey != null ? type.GetProperty(manyToOne.ForeignKey) : ForeignKey(type, other);
						var value = key?.GetValue(owner);
						p.SetValue(owner, value == null ? null : conn.Find(value, conn.GetMapping(other)));
						break;
					default:
						var ownKey = ForeignKey(type, other);
						if (ownKey != null && rel is OneToOneAttribute)
						{
							var id = ownKey.GetValue(owner);
							p.SetValue(owner, id == null ? null : conn.Find(id, conn.GetMapping(other)));
							break;
						}
						var inverse = ForeignKey(other, type);
						if (inverse == null)
							break;
						var children = Where(conn, other, inverse, pk);
						p.SetValue(owner, rel is OneToManyAttribute ? ListOf(p, children) : children.FirstOrDefault());
						break;
				}
			}
		}

		public static void Write(SQLite.SQLiteConnection conn, object owner)
		{
			var type = owner.GetType();
			foreach (var (p, rel) in Of(type))
			{
				if (rel is TextBlobAttribute blob)
					type.GetProperty(blob.TextProperty).SetValue(owner, p.GetValue(owner) == null ? null : JsonConvert.SerializeObject(p.GetValue(owner)));
				else if (rel is ManyToOneAttribute || rel is OneToOneAttribute && ForeignKey(type, ElementType(p)) != null)
				{
					var key = rel is ManyToOneAttribute m && m.ForeignKey != null ? type.GetProperty(m.ForeignKey) : ForeignKey(type, ElementType(p));
					var related = p.GetValue(owner);
					if (key != null && related != null)
						key.SetValue(owner, Convert.ChangeType(PrimaryKey(conn, related), key.PropertyType));
				}
			}
			conn.Update(owner);
			var pk = PrimaryKey(conn, owner);
			foreach (var (p, rel) in Of(type))
			{
				var other = ElementType(p);
				var value = p.GetValue(owner);
				if (value == null || rel is TextBlobAttribute || rel is ManyToOneAttribute)
					continue;
				var items = value is IEnumerable e && !(value is string) ? e.Cast<object>().ToList() : new List<object> { value };
				if (rel is ManyToManyAttribute many)
				{
					var ownerKey = ForeignKey(many.IntermediateType, type);
					var otherKey = ForeignKey(many.IntermediateType, other);
					var map = conn.GetMapping(many.IntermediateType);
					conn.Execute($"delete from \"{map.TableName}\" where \"{Column(conn, many.IntermediateType, ownerKey)}\" = ?", pk);
					foreach (var item in items)
					{
						var link = Activator.CreateInstance(many.IntermediateType);
						ownerKey.SetValue(link, Convert.ChangeType(pk, ownerKey.PropertyType));
						otherKey.SetValue(link, Convert.ChangeType(PrimaryKey(conn, item), otherKey.PropertyType));
						conn.Insert(link);
					}
					continue;
				}
				var inverse = ForeignKey(other, type);
				if (inverse == null || ForeignKey(type, other) != null && rel is OneToOneAttribute)
					continue;
				var otherMap = conn.GetMapping(other);
				var fk = Column(conn, other, inverse);
				var keys = items.Select(i => PrimaryKey(conn, i)).ToList();
				conn.Execute($"update \"{otherMap.TableName}\" set \"{fk}\" = 0 where \"{fk}\" = ? and \"{otherMap.PK.Name}\" not in ({string.Join(",", keys.Select(_ => "?"))})", new[] { pk }.Concat(keys).ToArray());
				foreach (var item in items)
				{
					inverse.SetValue(item, Convert.ChangeType(pk, inverse.PropertyType));
					conn.Execute($"update \"{otherMap.TableName}\" set \"{fk}\" = ? where \"{otherMap.PK.Name}\" = ?", pk, PrimaryKey(conn, item));
				}
			}
		}
	}
}
