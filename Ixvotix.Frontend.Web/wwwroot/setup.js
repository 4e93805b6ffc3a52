// The first-run wizard's calls that must run in the browser (cookie sign-in, antiforgery header).
async function post(url, token, body) {
    const response = await fetch(url, {
        method: "POST",
        credentials: "same-origin",
        headers: { "Content-Type": "application/json", "RequestVerificationToken": token },
        body: JSON.stringify(body)
    });
    const type = response.headers.get("Content-Type") ?? "";
    return type.includes("json") ? await response.json() : null;
}

export function testStorage(token, request) {
    return post("session/storage/test", token, request);
}

export function saveFirstSetup(token, draft) {
    return post("session/setup", token, draft);
}
