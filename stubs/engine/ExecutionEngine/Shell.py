"""Entry point of the engine stand-in (see the package's description): `python -B -m ExecutionEngine.Shell`.
Settings from the environment: IXVOTIX_DATABASE (see Database.connect), IXVOTIX_ENGINE_API_PORT (8766),
IXVOTIX_STOP_FILE (data/engine.stop; when it appears the engine stops)."""
import os
import platform
import secrets
import signal
import socket
import threading
import traceback
import uuid

from . import Api, Database, Mail, Work
from .Database import on

VERSION = "1.0.0"  # the web app's IxvotixVersion.Current: engines must run the same one
POLL, BEAT = 2, 10  # seconds between looks for work, between heartbeats


class Engine:
    def __init__(self, database, port):
        self.database, self.port, self.key = database, port, secrets.token_urlsafe(32)
        self.id, self.tenant, self.enabled, self.draining = None, None, True, False
        self.wake, self.stopping = threading.Event(), threading.Event()

    def register(self, db):
        """Enters the engine as an ExecutionEngine row (again the row of this host and port where there is
        one) with a fresh API key and the storage adapters it serves."""
        now = Work.now()
        row = db.row('SELECT "ID" FROM "ExecutionEngine" WHERE "Host" = %s AND "ApiPort" = %s ORDER BY "ID"', "127.0.0.1", self.port)
        if row is None:
            self.id = db.insert("ExecutionEngine", InstanceKey=str(uuid.uuid4()), Name="%s:%d" % (socket.gethostname(), self.port),
                                Host="127.0.0.1", ApiPort=self.port, ApiKey=self.key, Version=VERSION, IsEnabled=True,
                                IsDraining=False, IsRunning=True, StartedAt=now, LastSeen=now, Cpu=platform.machine(),
                                LogicalCores=os.cpu_count(), OperatingSystem=platform.platform(), ParallelJobCount=1,
                                InferenceInstances=1, ExecutionProviders="[]", Mode="Exclusive", CreationDate=now)
        else:
            self.id = row["ID"]
            db.execute('UPDATE "ExecutionEngine" SET "ApiKey" = %s, "Version" = %s, "IsRunning" = %s, "StartedAt" = %s, '
                       '"LastSeen" = %s WHERE "ID" = %s', self.key, VERSION, True, now, now, self.id)
        db.execute('DELETE FROM "ExecutionEngineCapability" WHERE "ID_ExecutionEngine" = %s', self.id)
        db.insert("ExecutionEngineCapability", ID_ExecutionEngine=self.id, Kind="Adapter", Name="FileSystem", Version=VERSION,
                  Available=True)
        # runs the engine left when it was ended did not finish
        db.execute('UPDATE "Execution" SET "EndTime" = %s, "RecoveryState" = %s WHERE "ID_ExecutionEngine" = %s AND "EndTime" IS NULL',
                   now, "Failed", self.id)
        self.beat(db)

    def beat(self, db):
        """Keeps LastSeen fresh and reads what the administrator set for the engine."""
        db.execute('UPDATE "ExecutionEngine" SET "LastSeen" = %s, "IsRunning" = %s WHERE "ID" = %s', Work.now(), True, self.id)
        row = db.row('SELECT "IsEnabled", "IsDraining", "ID_Tenant" FROM "ExecutionEngine" WHERE "ID" = %s', self.id)
        self.enabled, self.draining, self.tenant = on(row["IsEnabled"]), on(row["IsDraining"]), row["ID_Tenant"]


def heartbeat(engine):
    while not engine.stopping.wait(BEAT):
        try:
            with Database.connect(engine.database) as db:
                engine.beat(db)
        except Exception:
            traceback.print_exc()


def main():
    port = int(os.environ.get("IXVOTIX_ENGINE_API_PORT") or 8766)
    stop = os.environ.get("IXVOTIX_STOP_FILE") or os.path.join("data", "engine.stop")
    if os.path.exists(stop):
        os.remove(stop)  # left by an earlier stop
    engine = Engine(os.environ.get("IXVOTIX_DATABASE"), port)
    server = Api.serve(engine, port)
    with Database.connect(engine.database) as db:
        engine.register(db)
    for signum in (signal.SIGINT, signal.SIGTERM):
        signal.signal(signum, lambda *_: (engine.stopping.set(), engine.wake.set()))
    beating = threading.Thread(target=heartbeat, args=(engine,))
    beating.start()
    print("ExecutionEngine stand-in %d on 127.0.0.1:%d" % (engine.id, port), flush=True)
    while not engine.stopping.is_set() and not os.path.exists(stop):
        try:
            with Database.connect(engine.database) as db:
                Work.take(db, engine)
                Mail.deliver(db)
        except Exception:
            traceback.print_exc()
        engine.wake.wait(POLL)
        engine.wake.clear()
    engine.stopping.set()
    server.shutdown()
    beating.join()
    with Database.connect(engine.database) as db:
        db.execute('UPDATE "ExecutionEngine" SET "IsRunning" = %s WHERE "ID" = %s', False, engine.id)
    if os.path.exists(stop):
        os.remove(stop)
    print("ExecutionEngine stand-in stopped", flush=True)


if __name__ == "__main__":
    main()
