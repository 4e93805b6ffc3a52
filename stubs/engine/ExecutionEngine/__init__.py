"""Stand-in for Ixvotix's Python execution engine (a host program outside this project, started by
EngineHost as `python -B -m ExecutionEngine.Shell`). It does the plain part of the engine's work so
the web app can run against it: registration, storage tests, source counts, media registration with
thumbnails, originals and mail. No detection, faces or embeddings."""
