// Theme, language and time zone of the browser, and the modal dialogs.
import "./navigation.js";

const key = "ixvotix.appearance";

export function load() {
    try {
        const saved = JSON.parse(localStorage.getItem(key) ?? "null");
        if (saved) return { theme: saved.theme ?? null, language: saved.language ?? null };
    } catch {
    }
    return { theme: null, language: null };
}

export function timeZone() {
    const zone = Intl.DateTimeFormat().resolvedOptions().timeZone ?? "UTC";
    document.cookie = `ixvotix-tz=${encodeURIComponent(zone)}; path=/; max-age=31536000; samesite=lax`;
    return zone;
}

export function apply(theme, language, persist) {
    document.documentElement.lang = language;
    document.documentElement.dataset.theme = theme;
    if (!persist) return;
    try {
        localStorage.setItem(key, JSON.stringify({ theme, language }));
    } catch {
        // Private browsing can forbid storage; the choice still holds for this page.
    }
}

export function openSetup(dialog) {
    if (!dialog || dialog.open) return;
    // Escape is handled by the component, which decides whether the dialog may close.
    dialog.addEventListener("cancel", event => event.preventDefault());
    dialog.showModal();
    focusSetupStep(dialog);
}

export function focusSetupStep(dialog) {
    dialog?.querySelector("h2[tabindex]")?.focus();
}

export function closeSetup(dialog) {
    if (dialog?.open) dialog.close();
}
