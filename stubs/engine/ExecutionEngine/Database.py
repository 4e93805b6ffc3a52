"""The Ixvotix database as the engine stand-in reaches it: MariaDB/MySQL through pymysql, PostgreSQL
through psycopg2. Tables and columns carry the EF model's names (Id -> ID, IdXyz -> ID_Xyz); the SQL
here quotes them with double quotes, which MariaDB reads the same way under ANSI_QUOTES."""
import os
import urllib.parse

DEFAULT = "mysql://ixvotix:ixvotix@127.0.0.1:3306/ixvotix"


def connect(url=None):
    """Opens the database named by IXVOTIX_DATABASE, e.g. mysql://user:pass@127.0.0.1:3306/ixvotix
    or postgresql://user:pass@127.0.0.1:5432/ixvotix."""
    url = urllib.parse.urlsplit(url or os.environ.get("IXVOTIX_DATABASE") or DEFAULT)
    user, password = urllib.parse.unquote(url.username or ""), urllib.parse.unquote(url.password or "")
    name = url.path.lstrip("/")
    if url.scheme in ("mysql", "mariadb"):
        import pymysql
        # rowcount counts the rows matched, as on PostgreSQL
        connection = pymysql.connect(host=url.hostname, port=url.port or 3306, user=user, password=password, database=name,
                                     charset="utf8mb4", autocommit=True, client_flag=pymysql.constants.CLIENT.FOUND_ROWS)
        with connection.cursor() as cursor:
            cursor.execute("SET SESSION sql_mode = CONCAT(@@sql_mode, ',ANSI_QUOTES'), time_zone = '+00:00'")
        return Db(connection, False)
    if url.scheme in ("postgresql", "postgres"):
        import psycopg2
        connection = psycopg2.connect(host=url.hostname, port=url.port or 5432, user=user, password=password,
                                      dbname=name, options="-c TimeZone=UTC")
        connection.autocommit = True
        return Db(connection, True)
    raise ValueError("IXVOTIX_DATABASE: unknown provider " + url.scheme)


def on(value):
    """A bool column as read: PostgreSQL gives bool, MariaDB a number or a bit(1) byte string."""
    return value in (1, b"\x01")


class Db:
    def __init__(self, connection, postgres):
        self.connection, self.postgres = connection, postgres

    def rows(self, sql, *args):
        with self.connection.cursor() as cursor:
            cursor.execute(sql, args or None)
            names = [column[0] for column in cursor.description]
            return [dict(zip(names, row)) for row in cursor.fetchall()]

    def row(self, sql, *args):
        rows = self.rows(sql, *args)
        return rows[0] if rows else None

    def execute(self, sql, *args):
        with self.connection.cursor() as cursor:
            cursor.execute(sql, args or None)
            return cursor.rowcount

    def insert(self, table, key=True, **values):
        """Adds a row and gives its new ID (key=False: a table without an ID of its own)."""
        sql = 'INSERT INTO "%s" (%s) VALUES (%s)' % (table, ", ".join('"%s"' % name for name in values),
                                                     ", ".join(["%s"] * len(values)))
        with self.connection.cursor() as cursor:
            if key and self.postgres:
                cursor.execute(sql + ' RETURNING "ID"', tuple(values.values()))
                return cursor.fetchone()[0]
            cursor.execute(sql, tuple(values.values()))
            return cursor.lastrowid if key else None

    def close(self):
        self.connection.close()

    def __enter__(self):
        return self

    def __exit__(self, *error):
        self.close()
