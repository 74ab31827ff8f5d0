#!/usr/bin/env python3
"""STAND-IN FOR MICROSOFT SQL SERVER - not SQL Server, not a database engine.

A small TDS 7.4 server (Python 3, standard library only) for running and testing
"JALRIDOR Collations Convert" where no SQL Server can be had.  It listens on a loopback
port, accepts one login, keeps a small catalog in memory (databases, tables, columns,
primary keys, unique constraints, indexes, statistics and rows) and answers the
statements that the program sends (src/GarvoVik/frmMain.cs, src/PelbeLia/Data/cSQL.cs)
from that catalog.  Unique keys hold under the columns' collations.  Whatever it does not
know is answered with an error.  The project's README.md says how to start it.

  python3 sqlserver_standin.py --port 14330 --login sa --password Passw0rd \
      --collation Latin1_General_CI_AI --seed demo.sql --backup-dir /tmp/backups

It prints "listening on 127.0.0.1:<port>" once it accepts connections (--port 0 takes a
free port).
"""
import argparse
import datetime
import decimal
import os
import re
import socketserver
import struct
import sys
import threading
import unicodedata

SYSTEM_DATABASES = ["master", "tempdb", "model", "msdb"]
CHAR_TYPES = {"char", "varchar", "nchar", "nvarchar", "text", "ntext"}
FIXED_SIZES = {"int": 4, "smallint": 2, "tinyint": 1, "bigint": 8, "bit": 1, "real": 4,
               "float": 8, "money": 8, "smallmoney": 4, "datetime": 8, "smalldatetime": 4,
               "date": 3, "uniqueidentifier": 16, "text": 16, "ntext": 16}
PRECISIONS = {"int": 10, "smallint": 5, "tinyint": 3, "bigint": 19, "real": 24, "float": 53, "money": 19,
              "smallmoney": 10, "date": 10}  # the types whose precision sp_help shows
INT_TYPES = {"int", "smallint", "tinyint", "bigint", "bit"}
LOCK = threading.RLock()


class SqlError(Exception):
    def __init__(self, number, message, cls=16):
        Exception.__init__(self, message)
        self.number, self.message, self.cls = number, message, cls
        self.more = []


# --------------------------------------------------------------------------- collations
def check_collation(name):
    parts = name.upper().split("_")
    if not re.match(r"^\w+$", name) or not ("BIN" in parts or "BIN2" in parts or
                                             ({"CI", "CS"} & set(parts) and {"AI", "AS"} & set(parts))):
        raise SqlError(448, "Invalid collation '%s'." % name)
    return name


def collation_key(value, collation):
    """What a value compares as under a collation (trailing blanks never count)."""
    if not isinstance(value, str):
        return value
    value = value.rstrip(" ")
    parts = (collation or "").upper().split("_")
    if "BIN" in parts or "BIN2" in parts:
        return value
    if "AI" in parts:
        value = "".join(c for c in unicodedata.normalize("NFD", value) if not unicodedata.combining(c))
    if "CI" in parts:
        value = value.casefold()
    return value


# --------------------------------------------------------------------------- catalog
class Column:
    def __init__(self, name, ctype, length=None, prec=None, scale=None, collation=None,
                 nullable=True, identity=None):
        self.name, self.type, self.length, self.prec, self.scale = name, ctype, length, prec, scale
        self.collation, self.nullable, self.identity = collation, nullable, identity

    def max_length(self):  # sys.columns.max_length: bytes, -1 for max
        if self.type in FIXED_SIZES:
            return FIXED_SIZES[self.type]
        if self.type in ("numeric", "decimal"):
            return 5 if self.prec <= 9 else 9 if self.prec <= 19 else 13 if self.prec <= 28 else 17
        if self.length == -1:
            return -1
        return self.length * 2 if self.type in ("nchar", "nvarchar") else self.length

    def type_sql(self):
        if self.type in ("numeric", "decimal"):
            return "%s(%d,%d)" % (self.type, self.prec, self.scale)
        if self.length is not None:
            return "%s(%s)" % (self.type, "max" if self.length == -1 else self.length)
        return self.type

    def convert(self, value):
        if value is None:
            return None
        try:
            if self.type in INT_TYPES:
                return int(value)
            if self.type in ("numeric", "decimal", "money", "smallmoney"):
                return decimal.Decimal(str(value))
            if self.type in ("real", "float"):
                return float(value)
        except (ValueError, decimal.InvalidOperation):
            raise SqlError(245, "Conversion failed when converting the value '%s' to data type %s." % (value, self.type))
        return str(value)


class Index:
    def __init__(self, name, kind, clustered, keys, unique):
        self.name, self.kind, self.clustered, self.keys = name, kind, clustered, keys  # keys: [(col, desc)]
        self.unique = unique  # kind: 'PK', 'UQ' (constraints) or 'IX'


class Table:
    def __init__(self, name):
        self.name, self.columns, self.rows, self.indexes, self.stats = name, [], [], [], []
        self.next_identity = {}
        self.created = datetime.datetime.now()

    def col(self, name, must=True):
        for c in self.columns:
            if c.name.lower() == name.lower():
                return c
        if must:
            raise SqlError(207, "Invalid column name '%s'." % name)
        return None

    def index(self, name):
        return next((i for i in self.indexes if i.name.lower() == name.lower()), None)

    def add_column(self, col):
        if self.col(col.name, False):
            raise SqlError(2705, "Column names in each table must be unique. Column name '%s' in table '%s' is "
                                 "specified more than once." % (col.name, self.name))
        self.columns.append(col)
        for row in self.rows:
            row[col.name.lower()] = None

    def check_free_name(self, name):  # index and statistics names, per table
        if self.index(name) or any(s[0].lower() == name.lower() for s in self.stats):
            raise SqlError(1913, "The operation failed because an index or statistics with name '%s' already exists "
                                 "on table 'dbo.%s'." % (name, self.name))

    def check_unique(self, idx, rows):
        seen = {}
        for row in rows:
            key = tuple(collation_key(row[k.lower()], self.col(k).collation) for k, _ in idx.keys)
            if key in seen:
                return "(%s)" % ", ".join("<NULL>" if row[k.lower()] is None else str(row[k.lower()])
                                          for k, _ in idx.keys)
            seen[key] = True
        return None


class Database:
    def __init__(self, name, collation):
        self.name, self.collation, self.tables = name, collation, {}
        self.created = datetime.date.today()

    def table(self, name, must=True):
        t = self.tables.get(name.lower())
        if t is None and must:
            raise SqlError(208, "Invalid object name '%s'." % name)
        return t

    def check_free_name(self, name):  # tables and constraints share one namespace
        if name.lower() in self.tables or any(
                i.name.lower() == name.lower() for t in self.tables.values() for i in t.indexes if i.kind != "IX"):
            raise SqlError(2714, "There is already an object named '%s' in the database." % name)

    def script(self):
        """The database's content as T-SQL (what BACKUP DATABASE writes)."""
        out = ["CREATE DATABASE [%s] COLLATE %s" % (self.name, self.collation), "GO", "USE [%s]" % self.name, "GO"]
        for t in self.tables.values():
            defs = []
            for c in t.columns:
                d = "[%s] %s" % (c.name, c.type_sql())
                if c.collation:
                    d += " COLLATE " + c.collation
                if c.identity:
                    d += " IDENTITY(%d,%d)" % c.identity
                defs.append(d + (" NULL" if c.nullable else " NOT NULL"))
            out.append("CREATE TABLE [%s] (%s)" % (t.name, ", ".join(defs)))
            for i in t.indexes:
                keys = ", ".join("[%s]%s" % (k, " DESC" if d else "") for k, d in i.keys)
                cl = "CLUSTERED" if i.clustered else "NONCLUSTERED"
                if i.kind == "IX":
                    out.append("CREATE %sINDEX [%s] ON [%s] (%s)" % ("UNIQUE %s " % cl if i.unique else cl + " ",
                                                                     i.name, t.name, keys))
                else:
                    out.append("ALTER TABLE [%s] ADD CONSTRAINT [%s] %s %s (%s)" % (
                        t.name, i.name, "PRIMARY KEY" if i.kind == "PK" else "UNIQUE", cl, keys))
            for s in t.stats:
                out.append("CREATE STATISTICS [%s] ON [%s] (%s)" % (s[0], t.name, ", ".join("[%s]" % k for k in s[1])))
            for row in t.rows:
                out.append("INSERT INTO [%s] (%s) VALUES (%s)" % (
                    t.name, ", ".join("[%s]" % c.name for c in t.columns),
                    ", ".join(literal(row[c.name.lower()], c) for c in t.columns)))
            out.append("GO")
        return "\n".join(out) + "\n"


def literal(value, col):
    if value is None:
        return "NULL"
    if col.type in CHAR_TYPES or not isinstance(value, (int, float, decimal.Decimal)):
        return "%s'%s'" % ("N" if col.type.startswith("n") else "", str(value).replace("'", "''"))
    return str(value)


class Server:
    def __init__(self, login, password, collation, backup_dir):
        self.login, self.password, self.collation = login, password, check_collation(collation)
        self.backup_dir = backup_dir
        self.databases = {}
        for name in SYSTEM_DATABASES:
            self.databases[name] = Database(name, collation)

    def database(self, name, must=True):
        d = self.databases.get(name.lower())
        if d is None and must:
            raise SqlError(911, "Database '%s' does not exist. Make sure that the name is entered correctly." % name)
        return d


# --------------------------------------------------------------------------- T-SQL parsing
TOKEN = re.compile(r"""(?P<ws>\s+|--[^\n]*|/\*.*?\*/)|(?P<str>[Nn]?'(?:[^']|'')*')|(?P<br>\[(?:[^\]]|\]\])*\])
 |(?P<dq>"(?:[^"]|"")*")|(?P<num>\d+(?:\.\d*)?|\.\d+)|(?P<var>@@?\w+)|(?P<word>[A-Za-z_#][\w#$@]*)
 |(?P<op><>|!=|<=|>=|[(),.;=*+<>/%-])""", re.S | re.X)


def tokenize(sql):
    toks, pos = [], 0
    while pos < len(sql):
        m = TOKEN.match(sql, pos)
        if not m:
            raise SqlError(102, "Incorrect syntax near '%s'." % sql[pos:pos + 10])
        pos = m.end()
        kind = m.lastgroup
        text = m.group(kind)
        if kind == "ws":
            continue
        if kind == "str":
            text = text[text.index("'") + 1:-1].replace("''", "'")
        elif kind == "br":
            kind, text = "id", text[1:-1].replace("]]", "]").rstrip(" ")
        elif kind == "dq":
            kind, text = "id", text[1:-1].replace('""', '"').rstrip(" ")
        toks.append((kind, text))
    return toks


class Parser:
    def __init__(self, sql, params):
        self.toks, self.pos, self.params = tokenize(sql), 0, params

    def peek(self, k=0):
        return self.toks[self.pos + k] if self.pos + k < len(self.toks) else (None, None)

    def at(self, *words):
        for k, w in enumerate(words):
            kind, text = self.peek(k)
            if kind not in ("word", "op") or text.upper() != w:
                return False
        return True

    def accept(self, *words):
        if self.at(*words):
            self.pos += len(words)
            return True
        return False

    def fail(self):
        kind, text = self.peek()
        raise SqlError(102, "Incorrect syntax near '%s'." % (text if text is not None else "end of statement"))

    def expect(self, *words):
        if not self.accept(*words):
            self.fail()

    def ident(self):
        kind, text = self.peek()
        if kind not in ("word", "id"):
            self.fail()
        self.pos += 1
        return text

    def name(self):  # [server.][db.][schema.]object -> its parts
        parts = [self.ident()]
        while self.accept("."):
            parts.append(self.ident())
        return parts

    def number(self):
        neg = self.accept("-")
        kind, text = self.peek()
        if kind != "num":
            self.fail()
        self.pos += 1
        v = decimal.Decimal(text) if "." in text else int(text)
        return -v if neg else v

    def value(self):  # a literal, a variable or NULL
        kind, text = self.peek()
        if kind == "str":
            self.pos += 1
            return text
        if kind == "var":
            self.pos += 1
            if text.lower() not in self.params:
                raise SqlError(137, 'Must declare the scalar variable "%s".' % text)
            return self.params[text.lower()]
        if self.accept("NULL"):
            return None
        return self.number()

    def arg(self):  # a name, a literal or a variable
        return self.ident() if self.peek()[0] in ("word", "id") else self.value()

    def skip_group(self):  # a balanced ( ... )
        self.expect("(")
        depth = 1
        while depth:
            kind, text = self.peek()
            if kind is None:
                self.fail()
            self.pos += 1
            if kind == "op" and text in "()":
                depth += 1 if text == "(" else -1

    def done(self):
        return self.pos >= len(self.toks)


def parse_type(p):
    ctype = p.ident().lower()
    length = prec = scale = None
    if ctype in CHAR_TYPES - {"text", "ntext"}:
        length = 1
        if p.accept("("):
            length = -1 if p.accept("MAX") else p.number()
            p.expect(")")
    elif ctype in ("numeric", "decimal"):
        prec, scale = 18, 0
        if p.accept("("):
            prec = p.number()
            scale = p.number() if p.accept(",") else 0
            p.expect(")")
    elif ctype not in FIXED_SIZES:
        raise SqlError(2715, "Column, parameter, or variable #1: Cannot find data type %s." % ctype)
    return ctype, length, prec, scale


def parse_column(p, db):
    name = p.ident()
    ctype, length, prec, scale = parse_type(p)
    col = Column(name, ctype, length, prec, scale, db.collation if ctype in CHAR_TYPES else None)
    nullable, pk, uq = None, None, False
    while True:
        if p.accept("COLLATE"):
            col.collation = check_collation(p.ident())
        elif p.accept("IDENTITY"):
            col.identity = (1, 1)
            if p.accept("("):
                col.identity = (int(p.number()), int(p.number()) if p.accept(",") else 1)
                p.expect(")")
        elif p.accept("NOT", "NULL"):
            nullable = False
        elif p.accept("NULL"):
            nullable = True
        elif p.accept("PRIMARY", "KEY"):
            pk = not p.accept("NONCLUSTERED") and (p.accept("CLUSTERED") or True)
        elif p.accept("UNIQUE"):
            uq = True
        else:
            break
    if col.collation and ctype not in CHAR_TYPES:
        raise SqlError(447, "Expression type %s is invalid for COLLATE clause." % ctype)
    col.nullable = nullable if nullable is not None else not (col.identity or pk is not None)
    return col, pk, uq


def parse_keys(p):
    p.expect("(")
    keys = []
    while True:
        k = p.ident()
        desc = p.accept("DESC")
        if not desc:
            p.accept("ASC")
        keys.append((k, desc))
        if not p.accept(","):
            break
    p.expect(")")
    return keys


def parse_index_tail(p):  # [INCLUDE (...)] [WITH (...)] [ON [filegroup]]
    if p.accept("INCLUDE"):
        p.skip_group()
    if p.accept("WITH"):
        p.skip_group()
    if p.accept("ON"):
        if p.ident().upper() != "PRIMARY":
            raise SqlError(1921, "Invalid filegroup specified.")


# --------------------------------------------------------------------------- execution
class Session:
    """One connection: its current database; runs batches and procedures."""

    def __init__(self, server, database):
        self.server, self.db = server, server.database(database)

    # Each result is ('rows', columns, rows) or ('done', rowcount or None) or ('use', db name).
    def execute(self, sql, params=None):
        params = {k.lower(): v for k, v in (params or {}).items()}
        with LOCK:
            known = self.known_query(" ".join(sql.lower().split()), params)
            if known is not None:
                return [known]
            p = Parser(sql, params)
            results = []
            while not p.done():
                if p.accept(";"):
                    continue
                results.append(self.statement(p))
            return results

    def statement(self, p):
        if p.accept("USE"):
            self.db = self.server.database(p.ident())
            return ("use", self.db.name)
        if p.accept("CREATE", "DATABASE"):
            return self.create_database(p)
        if p.accept("CREATE", "TABLE"):
            return self.create_table(p)
        if p.accept("CREATE", "STATISTICS"):
            return self.create_statistics(p)
        if p.at("CREATE"):
            return self.create_index(p)
        if p.accept("ALTER", "TABLE"):
            return self.alter_table(p)
        if p.accept("ALTER", "DATABASE"):
            db = self.server.database(p.ident())
            p.expect("COLLATE")
            db.collation = check_collation(p.ident())
            return ("done", None)
        if p.accept("DROP", "TABLE"):
            t = self.db.table(p.name()[-1])
            del self.db.tables[t.name.lower()]
            return ("done", None)
        if p.accept("DROP", "INDEX"):
            return self.drop_index(p)
        if p.accept("DROP", "STATISTICS"):
            parts = p.name()
            t = self.db.table(parts[-2] if len(parts) > 1 else "?")
            st = next((s for s in t.stats if s[0].lower() == parts[-1].lower()), None)
            if st is None:
                raise SqlError(3701, "Cannot drop the statistics '%s', because it does not exist or you do not have "
                                     "permission." % ".".join(parts))
            t.stats.remove(st)
            return ("done", None)
        if p.accept("INSERT"):
            return self.insert(p)
        if p.accept("BACKUP", "DATABASE"):
            return self.backup(p)
        if p.accept("DBCC"):
            cmd = p.ident().upper()
            p.expect("(")
            args = [p.arg()]
            while p.accept(","):
                args.append(p.arg())
            p.expect(")")
            if cmd not in ("SHRINKDATABASE", "CLEANTABLE"):
                raise SqlError(2526, "Incorrect DBCC statement. Check the documentation for the correct DBCC syntax and "
                                     "options.")
            db = self.server.database(str(args[0]))
            if cmd == "CLEANTABLE":
                db.table(str(args[1]))
            return ("done", None)
        p.accept("EXEC") or p.accept("EXECUTE")
        kind, proc = p.peek()
        if kind in ("word", "id") and proc.lower() in ("sp_help", "sp_helpdb", "sp_helpstats"):
            p.pos += 1
            arg = None
            if not p.done() and not p.at(";"):
                arg = p.arg()
            return getattr(self, proc.lower())(arg)
        p.fail()

    def create_database(self, p):
        name = p.ident()
        if self.server.database(name, False):
            raise SqlError(1801, "Database '%s' already exists. Choose a different database name." % name)
        collation = check_collation(p.ident()) if p.accept("COLLATE") else self.server.collation
        self.server.databases[name.lower()] = Database(name, collation)
        return ("done", None)

    def create_table(self, p):
        name = p.name()[-1]
        self.db.check_free_name(name)
        t = Table(name)
        p.expect("(")
        constraints = []
        while True:
            if p.accept("CONSTRAINT"):
                constraints.append(self.parse_constraint(p, p.ident()))
            else:
                col, pk, uq = parse_column(p, self.db)
                t.add_column(col)
                if pk is not None:
                    constraints.append(("PK__%s" % name, "PK", pk, [(col.name, False)]))
                if uq:
                    constraints.append(("UQ__%s__%s" % (name, col.name), "UQ", False, [(col.name, False)]))
            if not p.accept(","):
                break
        p.expect(")")
        parse_index_tail(p)
        self.db.tables[name.lower()] = t
        try:
            for c in constraints:
                self.add_index(t, *c)
        except SqlError:
            del self.db.tables[name.lower()]
            raise
        return ("done", None)

    def parse_constraint(self, p, cname):
        if p.accept("PRIMARY", "KEY"):
            kind = "PK"
        else:
            p.expect("UNIQUE")
            kind = "UQ"
        clustered = p.accept("CLUSTERED") or (not p.accept("NONCLUSTERED") and kind == "PK")
        keys = parse_keys(p)
        parse_index_tail(p)
        return cname, kind, clustered, keys

    def add_index(self, t, name, kind, clustered, keys, unique=True):
        if kind != "IX":
            self.db.check_free_name(name)
        t.check_free_name(name)
        for k, _ in keys:
            if not t.col(k, False):
                raise SqlError(1911, "Column name '%s' does not exist in the target table or view." % k)
            if kind == "PK" and t.col(k).nullable:
                raise SqlError(8111, "Cannot define PRIMARY KEY constraint on nullable column '%s' in table '%s'."
                          % (k, t.name))
        keys = [(t.col(k).name, d) for k, d in keys]
        if clustered:
            other = next((i for i in t.indexes if i.clustered), None)
            if other:
                raise SqlError(1902, "Cannot create more than one clustered index on table 'dbo.%s'. Drop the existing "
                                     "clustered index '%s' before creating another." % (t.name, other.name))
        idx = Index(name, kind, clustered, keys, unique)
        if unique:
            dup = t.check_unique(idx, t.rows)
            if dup:
                raise SqlError(1505, "The CREATE UNIQUE INDEX statement terminated because a duplicate key was found for "
                                     "the object name 'dbo.%s' and the index name '%s'. The duplicate key value is %s."
                          % (t.name, name, dup))
        t.indexes.append(idx)

    def create_index(self, p):
        p.expect("CREATE")
        unique = p.accept("UNIQUE")
        clustered = p.accept("CLUSTERED")
        if not clustered:
            p.accept("NONCLUSTERED")
        p.expect("INDEX")
        name = p.ident()
        p.expect("ON")
        t = self.db.table(p.name()[-1])
        keys = parse_keys(p)
        parse_index_tail(p)
        self.add_index(t, name, "IX", clustered, keys, unique)
        return ("done", None)

    def create_statistics(self, p):
        name = p.ident()
        p.expect("ON")
        t = self.db.table(p.name()[-1])
        keys = parse_keys(p)
        if p.accept("WITH"):
            while not p.done() and not p.at(";"):
                p.pos += 1
        t.check_free_name(name)
        t.stats.append((name, [t.col(k).name for k, _ in keys]))
        return ("done", None)

    def alter_table(self, p):
        t = self.db.table(p.name()[-1])
        if p.accept("WITH"):
            p.accept("NOCHECK") or p.expect("CHECK")
        if p.accept("ADD"):
            if p.accept("CONSTRAINT"):
                self.add_index(t, *self.parse_constraint(p, p.ident()))
                return ("done", None)
            while True:
                col, pk, uq = parse_column(p, self.db)
                if t.rows and not col.nullable and not col.identity:
                    raise SqlError(4901, "ALTER TABLE only allows columns to be added that can contain nulls, or have a "
                                         "DEFAULT definition specified. Column '%s' cannot be added to non-empty table "
                                    "'%s' because it does not satisfy these conditions." % (col.name, t.name))
                t.add_column(col)
                if not p.accept(","):
                    break
            return ("done", None)
        if p.accept("ALTER", "COLUMN"):
            col = t.col(p.ident())
            ctype, length, prec, scale = parse_type(p)
            collation = check_collation(p.ident()) if p.accept("COLLATE") else None
            nullable = False if p.accept("NOT", "NULL") else True
            p.accept("NULL")
            users = [("index", i.name) for i in t.indexes if col.name in [k for k, _ in i.keys]]
            users += [("statistics", s[0]) for s in t.stats if col.name in s[1]]
            if users:
                e = SqlError(5074, "The %s '%s' is dependent on column '%s'." % (users[0][0], users[0][1], col.name))
                e.more = [(4922, "ALTER TABLE ALTER COLUMN %s failed because one or more objects access this column."
                           % col.name)]
                raise e
            if not nullable and any(r[col.name.lower()] is None for r in t.rows):
                raise SqlError(515, "Cannot insert the value NULL into column '%s', table '%s.dbo.%s'; column does not "
                                    "allow nulls. UPDATE fails." % (col.name, self.db.name, t.name))
            col.type, col.length, col.prec, col.scale, col.nullable = ctype, length, prec, scale, nullable
            col.collation = (collation or self.db.collation) if ctype in CHAR_TYPES else None
            for row in t.rows:
                row[col.name.lower()] = col.convert(row[col.name.lower()])
            return ("done", None)
        if p.accept("DROP", "CONSTRAINT"):
            name = p.ident()
            idx = t.index(name)
            if idx is None or idx.kind == "IX":
                e = SqlError(3728, "'%s' is not a constraint." % name)
                e.more = [(3727, "Could not drop constraint. See previous errors.")]
                raise e
            t.indexes.remove(idx)
            return ("done", None)
        p.fail()

    def drop_index(self, p):
        parts = p.name()
        if p.accept("ON"):
            t, name = self.db.table(p.name()[-1]), parts[-1]
        else:
            t, name = self.db.table(parts[-2] if len(parts) > 1 else "?"), parts[-1]
        idx = t.index(name)
        if idx is None:
            raise SqlError(3701, "Cannot drop the index '%s.%s', because it does not exist or you do not have permission."
                      % (t.name, name))
        if idx.kind != "IX":
            raise SqlError(3723, "An explicit DROP INDEX is not allowed on index '%s.%s'. It is being used for %s "
                                 "constraint enforcement." % (t.name, name, "PRIMARY KEY" if idx.kind == "PK" else
                                                         "UNIQUE KEY"))
        t.indexes.remove(idx)
        return ("done", None)

    def insert(self, p):
        p.accept("INTO")
        t = self.db.table(p.name()[-1])
        cols = [c.name for c in t.columns if not c.identity]
        if p.at("(") and not p.at("(", "SELECT"):
            p.expect("(")
            cols = [p.ident()]
            while p.accept(","):
                cols.append(p.ident())
            p.expect(")")
        cols = [t.col(c).name for c in cols]
        tuples = []
        if p.accept("VALUES"):
            while True:
                p.expect("(")
                vals = [p.value()]
                while p.accept(","):
                    vals.append(p.value())
                p.expect(")")
                tuples.append(vals)
                if not p.accept(","):
                    break
        else:
            paren = p.accept("(")
            p.expect("SELECT")
            exprs = []
            while True:
                exprs.append(p.ident())
                if p.accept("COLLATE"):
                    check_collation(p.ident())
                if not p.accept(","):
                    break
            p.expect("FROM")
            src = self.db.table(p.name()[-1])
            if paren:
                p.expect(")")
            names = [src.col(e).name.lower() for e in exprs]
            tuples = [[row[n] for n in names] for row in src.rows]
        for vals in tuples:
            if len(vals) != len(cols):
                raise SqlError(110 if len(vals) < len(cols) else 109, "There are %s columns in the INSERT statement than "
                          "values specified in the VALUES clause." % ("fewer" if len(vals) < len(cols) else "more"))
        new_rows, counters = [], dict(t.next_identity)
        for vals in tuples:
            row = {}
            given = {c.lower(): v for c, v in zip(cols, vals)}
            for c in t.columns:
                key = c.name.lower()
                if key in given:
                    row[key] = c.convert(given[key])
                elif c.identity:
                    row[key] = counters.get(key, c.identity[0])
                    counters[key] = row[key] + c.identity[1]
                else:
                    row[key] = None
                if row[key] is None and not c.nullable:
                    raise SqlError(515, "Cannot insert the value NULL into column '%s', table '%s.dbo.%s'; column does "
                                        "not allow nulls. INSERT fails." % (c.name, self.db.name, t.name))
            new_rows.append(row)
        for idx in t.indexes:
            if idx.unique:
                dup = t.check_unique(idx, t.rows + new_rows)
                if dup and idx.kind == "IX":
                    raise SqlError(2601, "Cannot insert duplicate key row in object 'dbo.%s' with unique index '%s'. The "
                                         "duplicate key value is %s." % (t.name, idx.name, dup))
                if dup:
                    raise SqlError(2627, "Violation of %s constraint '%s'. Cannot insert duplicate key in object 'dbo.%s'. "
                                         "The duplicate key value is %s." % (
                                        "PRIMARY KEY" if idx.kind == "PK" else "UNIQUE KEY", idx.name, t.name, dup))
        t.rows.extend(new_rows)
        t.next_identity = counters
        return ("done", len(new_rows))

    def backup(self, p):
        db = self.server.database(p.ident())
        p.expect("TO")
        p.expect("DISK")
        p.expect("=")
        path = p.value()
        if p.accept("WITH"):
            p.expect("INIT")
        path = os.path.join(self.server.backup_dir, path.replace("\\", os.sep))
        with open(path, "w", encoding="utf-8") as f:
            f.write(db.script())
        return ("done", None)

    # ---- procedures
    def proc_table(self, name):
        t = self.db.table(str(name or ""), False)
        if t is None:
            raise SqlError(15009, "The object '%s' does not exist in database '%s' or is invalid for this operation."
                      % (name, self.db.name))
        return t

    def sp_helpdb(self, arg):
        rows, ids = [], {name: n for n, name in enumerate(self.server.databases, 1)}
        for db in sorted(self.server.databases.values(), key=lambda d: d.name.lower()):
            if arg is not None and db.name.lower() != str(arg).lower():
                continue
            created = "%s %2d %d" % (db.created.strftime("%b"), db.created.day, db.created.year)
            status = ("Status=ONLINE, Updateability=READ_WRITE, UserAccess=MULTI_USER, Recovery=FULL, Version=904, "
                      "Collation=%s, SQLSortOrder=0, IsAutoCreateStatistics, IsAutoUpdateStatistics" % db.collation)
            pages = sum(1 + len(t.indexes) for t in db.tables.values())  # a data page per table and index
            size = "%10.2f MB" % ((8192 * pages + len(db.script().encode("utf-8"))) / 1048576.0)
            rows.append([db.name, size, self.server.login, str(ids[db.name.lower()]), created, status, "150"])
        return ("rows", ["name", "db_size", "owner", "dbid", "created", "status", "compatibility_level"], rows)

    def sp_helpstats(self, arg):
        t = self.proc_table(arg)
        return ("rows", ["statistics_name", "statistics_keys"], [[s[0], ", ".join(s[1])] for s in t.stats])

    def sp_help(self, arg):
        t = self.proc_table(arg)
        sets = [("rows", ["Name", "Owner", "Type", "Created_datetime"],
                 [[t.name, "dbo", "user table", t.created.strftime("%Y-%m-%d %H:%M:%S")]])]
        cols = []
        for c in t.columns:
            numeric = c.type in PRECISIONS or c.type in ("numeric", "decimal")
            prec = str(c.prec if c.prec is not None else PRECISIONS.get(c.type, "")) if numeric else ""
            scale = str(c.scale if c.scale is not None else 0) if numeric and c.type not in ("real", "float", "date") else ""
            cols.append([c.name, c.type, "no", str(c.max_length()), prec.ljust(5), scale.ljust(5),
                         "yes" if c.nullable else "no", "no" if c.type in CHAR_TYPES else "(n/a)",
                         "no" if c.type in CHAR_TYPES else "(n/a)", c.collation])
        sets.append(("rows", ["Column_name", "Type", "Computed", "Length", "Prec", "Scale", "Nullable",
                              "TrimTrailingBlanks", "FixedLenNullInSource", "Collation"], cols))
        ident = next(([c.name, str(c.identity[0]), str(c.identity[1]), "0"] for c in t.columns if c.identity),
                     ["No identity column defined.", None, None, None])
        sets.append(("rows", ["Identity", "Seed", "Increment", "Not For Replication"], [ident]))
        sets.append(("rows", ["RowGuidCol"], [["No rowguidcol column defined."]]))
        sets.append(("rows", ["Data_located_on_filegroup"], [["PRIMARY"]]))

        def keys(i):
            return ", ".join(k + ("(-)" if d else "") for k, d in i.keys)
        if t.indexes:
            sets.append(("rows", ["index_name", "index_description", "index_keys"], [
                [i.name, "%s%s%s located on PRIMARY" % (
                    "clustered" if i.clustered else "nonclustered", ", unique" if i.unique else "",
                    {"PK": ", primary key", "UQ": ", unique key", "IX": ""}[i.kind]), keys(i)] for i in t.indexes]))
        cons = [i for i in t.indexes if i.kind != "IX"]
        if cons:
            sets.append(("rows", ["constraint_type", "constraint_name", "delete_action", "update_action",
                                  "status_enabled", "status_for_replication", "constraint_keys"], [
                ["%s (%s)" % ("PRIMARY KEY" if i.kind == "PK" else "UNIQUE", "clustered" if i.clustered else
                              "non-clustered"), i.name, "(n/a)", "(n/a)", "(n/a)", "(n/a)", keys(i)] for i in cons]))
        return ("multi", sets)

    # ---- the catalog queries of frmMain, recognised by their text and answered from the catalog
    def known_query(self, q, params):
        m = re.match(r"^select convert ?\( ?n?varchar ?\(\d+\) ?, ?serverproperty ?\( ?'collation' ?\) ?\)$", q)
        if m:
            return ("rows", [""], [[self.server.collation]])
        if re.match(r"^select name from sys\.tables where type ?= ?'u' and substring ?\(name,1,3\) ?<> ?'sys' "
                    r"order by name$", q):
            names = sorted((t.name for t in self.db.tables.values() if not t.name.lower().startswith("sys")),
                           key=str.lower)
            return ("rows", ["name"], [[n] for n in names])
        if "from sys.indexes i" in q and "createindexscript" in q:
            m = re.search(r"i\.is_primary_key = (\d) and i\.is_unique_constraint = (\d) and object_name\(i\.object_id\)"
                          r" ?= ?@(\w+)", q)
            if not m:
                raise SqlError(102, "Incorrect syntax near 'WHERE'.")
            t = self.db.table(str(params.get("@" + m.group(3), "")), False)
            kind = {("1", "0"): "PK", ("0", "1"): "UQ", ("0", "0"): "IX"}.get(m.group(1, 2))
            rows = []
            for i in (t.indexes if t else []):
                if i.kind != kind:
                    continue
                keys = "".join(" , [%s]%s" % (k, " DESC " if d else " ASC ") for k, d in i.keys)[2:]
                type_desc = "CLUSTERED" if i.clustered else "NONCLUSTERED"
                tail = (" )  " + " WITH ( " + " PAD_INDEX = OFF " + "," + "FILLFACTOR = " + "100".ljust(5) + "," +
                        "SORT_IN_TEMPDB = OFF " + "," + " IGNORE_DUP_KEY = OFF " + "," +
                        " STATISTICS_NORECOMPUTE = OFF " + "," + " ONLINE = OFF " + "," + " ALLOW_ROW_LOCKS = ON " +
                        "," + " ALLOW_PAGE_LOCKS = ON " + " ) ON [" + "PRIMARY" + " ] " + "\r\n")
                unique = " UNIQUE " if i.unique else ""
                if "primary key ' + i.type_desc" in q:
                    script = " ALTER TABLE [" + t.name + "] ADD CONSTRAINT [" + i.name + "] PRIMARY KEY " + \
                             type_desc + " (" + keys + ")"
                    rows.append([i.name, type_desc, "dbo", t.name, script])
                    continue
                if "' create ' +" in q:
                    script = " CREATE " + unique + type_desc + " INDEX " + "[" + i.name + "] ON " + "dbo" + "." + \
                             t.name + " ( " + keys + tail
                else:
                    script = " ALTER TABLE [" + t.name + "] ADD CONSTRAINT [" + i.name + "]" + unique + \
                             type_desc + " ( " + keys + tail
                rows.append([i.name, "1" if i.unique else "0", t.name, script])
            if "primary key ' + i.type_desc" in q:
                return ("rows", ["name", "type_desc", "", "TableName", "CreateIndexScript"], rows)
            return ("rows", ["name", "is_unique", "TableName", "CreateIndexScript"], rows)
        if "from sys.columns c" in q:
            m = re.search(r"where t\.(?:object_id = object_id\(@(\w+)\)|name = @(\w+))$", q)
            if not m:
                raise SqlError(102, "Incorrect syntax near 'WHERE'.")
            t = self.db.table(str(params.get("@" + (m.group(1) or m.group(2)), "")), False)
            names = ["name", "Data_MaxLen", "collation_name", "DataTypeName", "Type_MaxLen"]
            nullable = "c.is_nullable" in q
            rows = []
            for c in (t.columns if t else []):
                type_max = 8000 if c.type in CHAR_TYPES - {"text", "ntext"} else 17 \
                    if c.type in ("numeric", "decimal") else FIXED_SIZES[c.type]
                row = [c.name, str(c.max_length()), c.collation, c.type, str(type_max)]
                rows.append(row + (["1" if c.nullable else "0"] if nullable else []))
            return ("rows", names + (["is_nullable"] if nullable else []), rows)
        return None


# --------------------------------------------------------------------------- TDS
COLLATION_BYTES = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])


def us_varchar(s):
    b = s.encode("utf-16-le")
    return struct.pack("<H", len(s)) + b


def b_varchar(s):
    return struct.pack("<B", len(s)) + s.encode("utf-16-le")


def token_done(token, status, count=None, curcmd=0):
    if count is not None:
        status |= 0x10
    return struct.pack("<BHHQ", token, status, curcmd, count or 0)


def token_error(number, message, cls=16, state=1):
    body = struct.pack("<iBB", number, state, cls) + us_varchar(message) + b_varchar("STANDIN") + \
        b_varchar("") + struct.pack("<i", 1)
    return struct.pack("<BH", 0xAA, len(body)) + body


def token_envchange(kind, new, old):
    if kind == 7:
        body = struct.pack("<B", kind) + struct.pack("<B", len(new)) + new + struct.pack("<B", len(old)) + old
    else:
        body = struct.pack("<B", kind) + b_varchar(new) + b_varchar(old)
    return struct.pack("<BH", 0xE3, len(body)) + body


def token_rows(columns, rows):
    out = bytearray(struct.pack("<BH", 0x81, len(columns)))
    for name in columns:
        out += struct.pack("<IHBH", 0, 0x0009, 0xE7, 8000) + COLLATION_BYTES + b_varchar(name)
    for row in rows:
        out.append(0xD1)
        for v in row:
            if v is None:
                out += struct.pack("<H", 0xFFFF)
            else:
                b = str(v)[:4000].encode("utf-16-le")
                out += struct.pack("<H", len(b)) + b
    return bytes(out)


class Connection(socketserver.BaseRequestHandler):
    server_state = None  # the Server

    def read_message(self):
        kind, data = None, bytearray()
        while True:
            head = self.recv_exact(8)
            if head is None:
                return None, None
            ptype, status, length = struct.unpack(">BBH", head[:4])
            body = self.recv_exact(length - 8)
            if body is None:
                return None, None
            kind = kind if kind is not None else ptype
            data += body
            if status & 0x01:
                return kind, bytes(data)

    def recv_exact(self, n):
        buf = b""
        while len(buf) < n:
            chunk = self.request.recv(n - len(buf))
            if not chunk:
                return None
            buf += chunk
        return buf

    def send_message(self, payload, ptype=0x04):
        size = self.packet_size - 8
        chunks = [payload[i:i + size] for i in range(0, len(payload), size)] or [b""]
        for n, chunk in enumerate(chunks):
            last = n == len(chunks) - 1
            self.request.sendall(struct.pack(">BBHHBB", ptype, 0x01 if last else 0x00, len(chunk) + 8, 0,
                                             (n + 1) % 256, 0) + chunk)

    def handle(self):
        self.packet_size, self.session = 4096, None
        while True:
            kind, data = self.read_message()
            if kind is None:
                return
            try:
                if kind == 0x12:
                    self.prelogin()
                elif kind == 0x10:
                    if not self.login(data):
                        return
                elif self.session is None:
                    return
                elif kind == 0x01:
                    headers = struct.unpack("<I", data[:4])[0]
                    self.respond(self.session_execute(data[headers:].decode("utf-16-le")), rpc=False)
                elif kind == 0x03:
                    try:
                        sql, params = self.parse_rpc(data)
                    except SqlError as e:
                        self.respond(e, rpc=True)
                        continue
                    self.respond(self.session_execute(sql, params), rpc=True)
                elif kind == 0x06:
                    self.send_message(token_done(0xFD, 0x20))
                else:
                    return
            except (ConnectionError, OSError):
                return

    def session_execute(self, sql, params=None):
        try:
            return self.session.execute(sql, params)
        except SqlError as e:
            sys.stderr.write("standin: error %d: %s\n  in: %s\n" % (e.number, e.message, " ".join(sql.split())[:300]))
            return e

    def prelogin(self):
        options = [(0x00, bytes([15, 0, 0x07, 0xD0, 0, 0])), (0x01, b"\x02"), (0x02, b"\x00"), (0x04, b"\x00")]
        head, data, offset = b"", b"", 5 * len(options) + 1
        for token, value in options:
            head += struct.pack(">BHH", token, offset + len(data), len(value))
            data += value
        self.send_message(head + b"\xff" + data)

    def login(self, data):
        def field(off):
            ib, cch = struct.unpack("<HH", data[off:off + 4])
            return data[ib:ib + 2 * cch]
        self.packet_size = max(512, min(32767, struct.unpack("<I", data[8:12])[0] or 4096))
        user = field(40).decode("utf-16-le")
        password = bytes((((b ^ 0xA5) << 4) & 0xF0) | ((b ^ 0xA5) >> 4) for b in field(44)).decode("utf-16-le")
        database = field(68).decode("utf-16-le") or "master"
        srv = self.server_state
        if user.lower() != srv.login.lower() or password != srv.password:
            self.send_message(token_error(18456, "Login failed for user '%s'." % user, cls=14) +
                              token_done(0xFD, 0x02))
            return False
        with LOCK:
            db = srv.database(database, False)
        if db is None:
            self.send_message(token_error(4060, 'Cannot open database "%s" requested by the login. The login failed.'
                                          % database, cls=11) + token_done(0xFD, 0x02))
            return False
        self.session = Session(srv, db.name)
        prog = "Microsoft SQL Server"
        ack = struct.pack("<B", 1) + bytes([0x74, 0, 0, 4]) + b_varchar(prog) + bytes([15, 0, 0x07, 0xD0])
        self.send_message(token_envchange(1, db.name, "master") + token_envchange(7, COLLATION_BYTES, b"") +
                          struct.pack("<BH", 0xAD, len(ack)) + ack +
                          token_envchange(4, str(self.packet_size), str(self.packet_size)) + token_done(0xFD, 0))
        return True

    def parse_rpc(self, data):
        pos = struct.unpack("<I", data[:4])[0]
        namelen = struct.unpack("<H", data[pos:pos + 2])[0]
        pos += 2
        if namelen == 0xFFFF:
            procid = struct.unpack("<H", data[pos:pos + 2])[0]
            pos += 2
            proc = {10: "sp_executesql"}.get(procid, "#%d" % procid)
        else:
            proc = data[pos:pos + 2 * namelen].decode("utf-16-le")
            pos += 2 * namelen
        pos += 2  # option flags
        values = []
        while pos < len(data):
            n = data[pos]
            name = data[pos + 1:pos + 1 + 2 * n].decode("utf-16-le")
            pos += 1 + 2 * n + 1  # name, status flags
            value, pos = self.read_value(data, pos)
            values.append((name, value))
        if proc.lower() != "sp_executesql":
            raise SqlError(2812, "Could not find stored procedure '%s'." % proc)
        return values[0][1], {n: v for n, v in values[2:]}

    @staticmethod
    def read_value(data, pos):
        t = data[pos]
        pos += 1
        if t in (0xE7, 0xA7, 0xEF, 0xAF):  # n/varchar, n/char
            maxlen = struct.unpack("<H", data[pos:pos + 2])[0]
            pos += 7
            if maxlen == 0xFFFF:  # PLP
                total = struct.unpack("<Q", data[pos:pos + 8])[0]
                pos += 8
                raw = b""
                if total != 0xFFFFFFFFFFFFFFFF:
                    while True:
                        n = struct.unpack("<I", data[pos:pos + 4])[0]
                        pos += 4
                        if n == 0:
                            break
                        raw += data[pos:pos + n]
                        pos += n
                else:
                    raw = None
            else:
                n = struct.unpack("<H", data[pos:pos + 2])[0]
                pos += 2
                raw = None if n == 0xFFFF else data[pos:pos + n]
                pos += 0 if raw is None else n
        elif t in (0x63, 0x23):  # ntext, text
            pos += 4 + 5
            n = struct.unpack("<i", data[pos:pos + 4])[0]
            pos += 4
            raw = None if n < 0 else data[pos:pos + n]
            pos += max(n, 0)
        elif t == 0x26:  # intn
            pos += 1
            n = data[pos]
            pos += 1
            return (None if n == 0 else int.from_bytes(data[pos:pos + n], "little", signed=True)), pos + n
        else:
            raise SqlError(8009, "The incoming TDS RPC stream has a parameter of a type (0x%02X) that the stand-in "
                                 "does not read." % t)
        if raw is None:
            return None, pos
        return raw.decode("utf-16-le" if t in (0xE7, 0xEF, 0x63) else "cp1252", "replace"), pos

    def respond(self, results, rpc):
        out = bytearray()
        if isinstance(results, SqlError):
            out += token_error(results.number, results.message, results.cls)
            for number, message in results.more:
                out += token_error(number, message, results.cls)
            out += token_done(0xFE if rpc else 0xFD, 0x02)
            self.send_message(bytes(out))
            return
        sets = []
        for r in results:
            sets.extend(r[1] if r[0] == "multi" else [r])
        for n, r in enumerate(sets):
            last = n == len(sets) - 1
            more = 0 if (last and not rpc) else 0x01
            if r[0] == "rows":
                out += token_rows(r[1], r[2])
                out += token_done(0xFF if rpc else 0xFD, more, len(r[2]), 0xC1)
            elif r[0] == "use":
                out += token_envchange(1, r[1], "master") + token_done(0xFF if rpc else 0xFD, more)
            else:
                out += token_done(0xFF if rpc else 0xFD, more, r[1])
        if rpc:
            out += struct.pack("<Bi", 0x79, 0) + token_done(0xFE, 0)
        elif not sets:
            out += token_done(0xFD, 0)
        self.send_message(bytes(out))


def load_seed(server, path):
    session = Session(server, "master")
    with open(path, encoding="utf-8") as f:
        text = f.read()
    for batch in re.split(r"^\s*GO\s*$", text, flags=re.M | re.I):
        if batch.strip():
            try:
                session.execute(batch)
            except SqlError as e:
                raise SystemExit("%s: error %d: %s\n%s" % (path, e.number, e.message, batch.strip()[:400]))


class ThreadedServer(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    ap = argparse.ArgumentParser(description="Stand-in for Microsoft SQL Server (TDS on a loopback port).")
    ap.add_argument("--port", type=int, default=14330, help="TCP port on 127.0.0.1 (0: any free port)")
    ap.add_argument("--login", default="sa", help="the one login it accepts")
    ap.add_argument("--password", default="Passw0rd", help="that login's password")
    ap.add_argument("--collation", default="Latin1_General_CI_AI", help="the server collation")
    ap.add_argument("--seed", action="append", default=[], help="T-SQL script run at start (GO between batches)")
    ap.add_argument("--backup-dir", default=".", help="folder where BACKUP DATABASE writes")
    args = ap.parse_args()
    state = Server(args.login, args.password, args.collation, os.path.abspath(args.backup_dir))
    for seed in args.seed:
        load_seed(state, seed)
    Connection.server_state = state
    with ThreadedServer(("127.0.0.1", args.port), Connection) as srv:
        print("listening on 127.0.0.1:%d" % srv.server_address[1], flush=True)
        srv.serve_forever()


if __name__ == "__main__":
    main()
