/*
 * The plainest migration SQL generator for SQLite, which the EF6 provider does not have: it
 * creates the tables with their primary keys, their indexes, and writes the migration history
 * rows. SQLite cannot add a constraint to an existing table, and the models' *RefId columns hold
 * 0 when a row has no such parent, so foreign keys are not declared.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Migrations.Model;
using System.Data.Entity.Migrations.Sql;
using System.Linq;

namespace Torritix.D3.Repository.SQLite
{
	public class SqLiteMigrationSqlGenerator : MigrationSqlGenerator
	{
		public override IEnumerable<MigrationStatement> Generate(IEnumerable<MigrationOperation> migrationOperations, string providerManifestToken)
		{
			var statements = new List<string>();

			foreach (var operation in migrationOperations)
			{
				if (operation is CreateTableOperation createTable)
					statements.Add(CreateTable(createTable));
				else if (operation is CreateIndexOperation createIndex)
					statements.Add(CreateIndex(createIndex));
				else if (operation is HistoryOperation history)
					statements.AddRange(history.CommandTrees.Select(Insert));
				else if (!(operation is AddForeignKeyOperation))
					throw new NotSupportedException("SQLite migration of " + operation.GetType().Name);
			}

			return statements.Select(sql => new MigrationStatement { Sql = sql }).ToList();
		}

		private static string CreateTable(CreateTableOperation operation)
		{
			var keys = operation.PrimaryKey?.Columns ?? new List<string>();
			// Only a column declared exactly "INTEGER PRIMARY KEY" takes SQLite's generated row id.
			var identityKey = keys.Count == 1 && operation.Columns.Any(c => c.Name == keys[0] && c.IsIdentity);

			var lines = operation.Columns.Select(column => identityKey && column.Name == keys[0]
				? Quote(column.Name) + " INTEGER PRIMARY KEY AUTOINCREMENT"
				: Quote(column.Name) + " " + ColumnType(column) + (column.IsNullable == false ? " NOT NULL" : "")).ToList();

			if (!identityKey && keys.Count > 0)
				lines.Add("PRIMARY KEY (" + string.Join(", ", keys.Select(Quote)) + ")");

			return "CREATE TABLE " + Quote(TableName(operation.Name)) + " (" + string.Join(", ", lines) + ")";
		}

		/// <summary>
		/// Index names are global in SQLite, so the table name is put in front of EF's name.
		/// </summary>
		private static string CreateIndex(CreateIndexOperation operation)
		{
			var table = TableName(operation.Table);
			return "CREATE " + (operation.IsUnique ? "UNIQUE " : "") + "INDEX " + Quote(table + "_" + operation.Name)
				+ " ON " + Quote(table) + " (" + string.Join(", ", operation.Columns.Select(Quote)) + ")";
		}

		/// <summary>
		/// A MigrationStatement carries SQL text only, so the history row's values (EF's own
		/// migration id, context key, model and version) are written as SQLite literals.
		/// </summary>
		private static string Insert(DbModificationCommandTree commandTree)
		{
			var tree = commandTree as DbInsertCommandTree ?? throw new NotSupportedException("SQLite migration of " + commandTree.GetType().Name);
			var table = ((DbScanExpression)tree.Target.Expression).Target;
			var clauses = tree.SetClauses.Cast<DbSetClause>().ToList();

			return "INSERT INTO " + Quote(table.Table ?? table.Name)
				+ " (" + string.Join(", ", clauses.Select(c => Quote(((DbPropertyExpression)c.Property).Property.Name))) + ")"
				+ " VALUES (" + string.Join(", ", clauses.Select(c => Literal(((DbConstantExpression)c.Value).Value))) + ")";
		}

		private static string Literal(object value)
		{
			if (value is string text)
				return "'" + text.Replace("'", "''") + "'";
			if (value is byte[] bytes)
				return "X'" + BitConverter.ToString(bytes).Replace("-", "") + "'";
			throw new NotSupportedException("SQLite migration literal of " + value?.GetType().Name);
		}

		/// <summary>
		/// Type names that System.Data.SQLite reads back as the same CLR type.
		/// </summary>
		private static string ColumnType(ColumnModel column)
		{
			switch (column.Type)
			{
				case PrimitiveTypeKind.Binary: return "blob";
				case PrimitiveTypeKind.Boolean: return "bit";
				case PrimitiveTypeKind.Byte: return "tinyint";
				case PrimitiveTypeKind.Int16: return "smallint";
				case PrimitiveTypeKind.Int32: return "int";
				case PrimitiveTypeKind.Int64: return "bigint";
				case PrimitiveTypeKind.Single: return "single";
				case PrimitiveTypeKind.Double: return "float";
				case PrimitiveTypeKind.Decimal: return "decimal";
				case PrimitiveTypeKind.DateTime: return "datetime";
				case PrimitiveTypeKind.Time: return "time";
				case PrimitiveTypeKind.Guid: return "uniqueidentifier";
				case PrimitiveTypeKind.String: return column.MaxLength < int.MaxValue ? "nvarchar(" + column.MaxLength + ")" : "text";
				default: throw new NotSupportedException("SQLite column of type " + column.Type);
			}
		}

		/// <summary>
		/// SQLite has no schemas: "dbo.Applications" becomes "Applications".
		/// </summary>
		private static string TableName(string name)
		{
			return name.Substring(name.LastIndexOf('.') + 1);
		}

		private static string Quote(string name)
		{
			return "[" + name + "]";
		}
	}
}
