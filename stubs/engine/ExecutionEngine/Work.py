"""The storage side of the engine stand-in (FileSystem roots only) and the execution requests it takes."""
import datetime
import io
import json
import os
import tempfile

from PIL import Image, ImageOps

IMAGES = (".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".tif", ".tiff")
REGISTERING = ("Work", "Analyze")  # the runs that register the sources' files
THUMBNAIL = 256


def now():
    return datetime.datetime.now(datetime.timezone.utc).replace(tzinfo=None)


def root(settings):
    """The folder of a FileSystem storage from its settings: the JSON text stored with a source or the
    settings object of a test."""
    if isinstance(settings, str):
        settings = json.loads(settings or "{}")
    return str((settings or {}).get("Path") or "")


def _raise(error):
    raise error


def images(folder, limit=0):
    """The image files under a folder as '/'-separated paths relative to it, in name order; at most limit."""
    found = []
    for current, folders, files in os.walk(folder, onerror=_raise):
        folders.sort()
        for name in sorted(files):
            if name.lower().endswith(IMAGES):
                found.append(os.path.relpath(os.path.join(current, name), folder).replace(os.sep, "/"))
                if len(found) == limit:
                    return found
    return found


def sources(db, tenant):
    return db.rows('SELECT "ID", "AdapterType", "AdapterConfig" FROM "JobSourceConfig" WHERE "ID_Config" = %s ORDER BY "ID"',
                   tenant)


def count(db, tenant):
    """How many image files each source of the tenant holds, or why it could not be counted."""
    counted = []
    for source in sources(db, tenant):
        entry = {"id": source["ID"], "images": None, "error": None}
        folder = root(source["AdapterConfig"])
        if source["AdapterType"] != "FileSystem":
            entry["error"] = "EngineUnsupported"
        elif not os.path.isdir(folder):
            entry["error"] = "NotFound"
        else:
            try:
                entry["images"] = len(images(folder))
            except OSError:
                entry["error"] = "Rejected"
        counted.append(entry)
    return counted


def test(storage):
    """A storage draft as the web app sends it: the folder must exist and be readable; an output root
    (isSource false) must take a file, and so must a source whose files
    are deleted. A source's images are counted up to countImages."""
    answer = {"ok": False, "code": "Ok", "detail": None, "notes": [], "detailData": None, "images": None}
    folder = root(storage.get("settings"))
    if storage.get("adapter") != "FileSystem":
        return dict(answer, code="EngineUnsupported")
    if not os.path.isdir(folder):
        return dict(answer, code="NotFound", detail=folder)
    limit = storage.get("countImages") or 0
    try:
        found = len(images(folder, limit)) if limit else None
    except OSError as error:
        return dict(answer, code="Rejected", detail=str(error))
    if not storage.get("isSource") or storage.get("deleteSourceFiles"):
        try:
            with tempfile.TemporaryFile(dir=folder):
                pass
        except OSError as error:
            return dict(answer, code="DeleteDenied" if storage.get("isSource") else "WriteDenied", detail=str(error))
    return dict(answer, ok=True, images=found)


def locate(db, tenant, item):
    """The file of a media item under the tenant's FileSystem sources: (path, None) or (None, code)."""
    row = db.row('SELECT "ID_Tenant", "RelativeLocation" FROM "MediaItem" WHERE "ID" = %s', item)
    if row is None:
        return None, "NotFound"
    if row["ID_Tenant"] != tenant:
        return None, "Forbidden"
    for source in sources(db, tenant):
        path = os.path.join(root(source["AdapterConfig"]), *row["RelativeLocation"].split("/"))
        if source["AdapterType"] == "FileSystem" and os.path.isfile(path):
            return path, None
    return None, "NotFound"


def jpeg(path, size=None):
    """The picture as a JPEG, turned upright, its longest side at most size pixels."""
    with Image.open(path) as image:
        image = ImageOps.exif_transpose(image)
        if size:
            image.thumbnail((size, size))
        out = io.BytesIO()
        image.convert("RGB").save(out, "JPEG", quality=85)
        return out.getvalue()


def exif(path):
    """The camera, capture time (local, and UTC where the picture names its offset, else taken as UTC) and position the
    picture's EXIF names."""
    try:
        with Image.open(path) as image:
            tags = image.getexif()
    except (OSError, ValueError):
        return {}
    photo, gps = tags.get_ifd(0x8769), tags.get_ifd(0x8825)
    found = {"DeviceMake": tags.get(0x010F), "DeviceModel": tags.get(0x0110), "DeviceSerial": photo.get(0xA431)}
    taken = photo.get(0x9003) or tags.get(0x0132)
    try:
        taken = datetime.datetime.strptime(str(taken).strip(), "%Y:%m:%d %H:%M:%S")
        found.update(CreationDate=taken, CaptureTimeUtc=taken, TimeSource="Exif")  # CreationDate: the local capture time
        offset = photo.get(0x9011)
        if offset:
            sign = -1 if offset[0] == "-" else 1
            found.update(CaptureTimeUtc=taken - sign * datetime.timedelta(hours=int(offset[1:3]), minutes=int(offset[4:6])))
    except (TypeError, ValueError):
        pass
    try:
        degrees = lambda value, ref: (-1 if ref in ("S", "W") else 1) * sum(float(v) / 60 ** i for i, v in enumerate(value))
        found.update(Latitude=degrees(gps[2], gps[1]), Longitude=degrees(gps[4], gps[3]))
    except (KeyError, TypeError, ValueError, ZeroDivisionError):
        pass
    return {key: str(value).strip("\x00 ") if isinstance(value, str) else value for key, value in found.items() if value is not None}


def take(db, engine):
    """Takes the due execution requests the engine may serve, one after the other."""
    if not engine.enabled or engine.draining:
        return
    due = db.rows('SELECT "ID", "ID_Tenant", "ExecutionType", "Status", "ExecutionParameters" FROM "ExecutionRequest" '
                  'WHERE ("Status" = %s AND "IsDisabled" = %s OR "Status" = %s) AND "PlannedExecutionDate" <= %s '
                  'AND ("ID_ExecutionEngine" IS NULL OR "ID_ExecutionEngine" = %s) ORDER BY "PlannedExecutionDate", "ID"',
                  "NEU", False, "RestartRequested", now(), engine.id)
    for request in due:
        if engine.tenant in (None, request["ID_Tenant"]) and db.execute(
                'UPDATE "ExecutionRequest" SET "Status" = %s, "ID_ExecutionEngine" = %s WHERE "ID" = %s AND "Status" = %s',
                "STARTED", engine.id, request["ID"], request["Status"]) == 1:
            run(db, engine, request)


def run(db, engine, request):
    """One execution of a request: recorded, worked through, ended with its counts."""
    tenant = request["ID_Tenant"]
    execution = db.insert("Execution", ID_Tenant=tenant, ID_ExecutionRequest=request["ID"],
                          ExecutionType=request["ExecutionType"], StartTime=now(), IsPaused=False,
                          DiscoveryComplete=False, RecoveryVersion=1,
                          CleanupComplete=False, RecoveryState="Processing", ID_ExecutionEngine=engine.id, Shared=False)
    db.execute('UPDATE "ExecutionRequest" SET "ID_Execution" = %s WHERE "ID" = %s', execution, request["ID"])
    done, failed, cancelled = 0, 0, False
    if request["ExecutionType"] in REGISTERING:
        done, failed, cancelled = register(db, engine, tenant, execution, request["ID"])
    elif request["ExecutionType"] == "DeleteMediaItems":
        done = delete(db, tenant, request["ExecutionParameters"])
    db.insert("ExecutionLog", ID_Execution=execution, CreationDate=now(), MessageData=None,
              Message="%d Medien registriert, %d fehlgeschlagen%s." % (done, failed, ", abgebrochen" if cancelled else ""))
    db.execute('UPDATE "Execution" SET "EndTime" = %s, "DiscoveryComplete" = %s, "CleanupComplete" = %s, "RecoveryState" = %s '
               'WHERE "ID" = %s', now(), True, True, "Failed" if cancelled else "Completed", execution)
    if cancelled:
        db.execute('UPDATE "ExecutionRequest" SET "Status" = %s WHERE "ID" = %s', "Cancelled", request["ID"])


def delete(db, tenant, parameters):
    """Removes the media items the request names, with their rows in the tables that point at them (the files in
    the outputs are not touched: the stand-in copies none there); gives their count."""
    ids = [int(x) for x in json.loads(parameters or "{}").get("MediaItemIDs", [])]
    for item in ids:
        for table in ("MediaItemThumbnail", "MediaItemEmbedding", "MediaItemFeature", "MediaItemDescription", "PersonMediaItem",
                      "MediaItemTranscript", "MediaItemSound", "MediaItemBaseOutputFolder", "MediaItemProblem", "MediaItemFace",
                      "AiFindingMediaItem", "MediaItemTag"):
            db.execute('DELETE FROM "%s" WHERE "ID_MediaItem" = %%s' % table, item)
        db.execute('UPDATE "Job" SET "ResultingMediaItem" = NULL WHERE "ResultingMediaItem" = %s', item)
    return sum(db.execute('DELETE FROM "MediaItem" WHERE "ID" = %s AND "ID_Tenant" = %s', item, tenant) for item in ids)


def register(db, engine, tenant, execution, request_id):
    """Registers the image files of the tenant's FileSystem sources as media items with a thumbnail (and
    gives a known item without one its thumbnail), one job each; gives (done, failed, cancelled)."""
    known = {row["RelativeLocation"]: (row["ID"], row["Thumbnail"]) for row in db.rows(
        'SELECT m."ID", m."RelativeLocation", t."ID_MediaItem" AS "Thumbnail" FROM "MediaItem" m '
        'LEFT JOIN "MediaItemThumbnail" t ON t."ID_MediaItem" = m."ID" WHERE m."ID_Tenant" = %s', tenant)}
    done = failed = 0
    for source in sources(db, tenant):
        folder = root(source["AdapterConfig"])
        try:
            found = images(folder) if source["AdapterType"] == "FileSystem" else []
        except OSError:
            continue
        for relative in found:
            item, thumbnail = known.get(relative, (None, None))
            if thumbnail is not None:
                continue
            if db.row('SELECT "Status" FROM "ExecutionRequest" WHERE "ID" = %s', request_id)["Status"] == "CancelRequested":
                return done, failed, True
            started = now()
            try:
                picture = jpeg(os.path.join(folder, relative), THUMBNAIL)
            except (OSError, ValueError, Image.DecompressionBombError):
                picture = None
            if picture is not None:
                if item is None:
                    item = db.insert("MediaItem", ID_Tenant=tenant, Name=os.path.basename(relative), RelativeLocation=relative,
                                     **{"CreationDate": started, "MediaType": "Image", "TimeCorrection": 0, **exif(os.path.join(folder, relative))})
                db.insert("MediaItemThumbnail", key=False, ID_MediaItem=item, ID_Tenant=tenant, Image=picture, CreationDate=started)
                known[relative] = (item, item)
            db.insert("Job", ID_Tenant=tenant, ID_Execution=execution, ResultingMediaItem=item if picture else None,
                      Status=4 if picture else 5, SubjectLocation=relative, LastChangeTime=now(), StartTime=started,
                      EndTime=now(), ID_ExecutionEngine=engine.id)
            done, failed = (done + 1, failed) if picture else (done, failed + 1)
    return done, failed, False
