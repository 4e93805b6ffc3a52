// A plain marker plot: each item is placed by longitude (x) and latitude (y) inside the element,
// scaled to the items' bounding box. No tiles, no outside server.
const maps = new WeakMap();

export function show(element, items, dotNetRef) {
    if (!element) return;
    dispose(element);
    const plot = document.createElement("div");
    plot.className = "map-plot";
    const lats = items.map(x => x.latitude), lons = items.map(x => x.longitude);
    const south = Math.min(...lats), north = Math.max(...lats);
    const west = Math.min(...lons), east = Math.max(...lons);
    const height = north - south || 1, width = east - west || 1;
    for (const item of items) {
        const marker = document.createElement("button");
        marker.type = "button";
        marker.className = "map-marker";
        marker.style.left = `${5 + 90 * (items.length > 1 ? (item.longitude - west) / width : 0.5)}%`;
        marker.style.top = `${5 + 90 * (items.length > 1 ? (north - item.latitude) / height : 0.5)}%`;
        marker.title = [item.name, item.reason].filter(Boolean).join(" – ");
        marker.setAttribute("aria-label", item.name ?? String(item.id));
        if (item.thumbnail) {
            const image = document.createElement("img");
            image.src = item.thumbnail;
            image.alt = "";
            image.loading = "lazy";
            marker.append(image);
        }
        marker.addEventListener("click", () => dotNetRef.invokeMethodAsync("OpenMediaItem", item.id));
        plot.append(marker);
    }
    element.append(plot);
    maps.set(element, plot);
}

export function dispose(element) {
    const plot = element && maps.get(element);
    if (!plot) return;
    plot.remove();
    maps.delete(element);
}
