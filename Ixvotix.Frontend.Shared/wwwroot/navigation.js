// Loaded as a plain script by the page (and imported by appearance.js).
// Hand-over of a pending search (parameter "q") and other parameters to the media page, each read once.
globalThis.ixvotixNavigation ??= {
    consume() {
        return globalThis.ixvotixNavigation.consumeParam("q");
    },
    consumeParam(name) {
        const url = new URL(location.href);
        const value = url.searchParams.get(name);
        if (value === null) return null;
        url.searchParams.delete(name);
        history.replaceState(history.state, "", url);
        return value;
    }
};
