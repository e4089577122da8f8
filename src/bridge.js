// The native bridge, injected by WeldeRix for Windows into every page before the page's own
// scripts. NativeBridge substitutes __INFO__ (the app's info) and __HOSTS__ (the web app's hosts).
(() => {
    const info = __INFO__;
    const hosts = __HOSTS__;
    const webview = window.chrome && window.chrome.webview;
    // Only the web app's own pages get the bridge, and only inside the app's web view.
    if (!webview || !hosts.includes(location.hostname.toLowerCase()) || window.welderixNative) return;

    const pending = new Map();     // call id → its promise's settle functions
    const listeners = new Map();   // event type → listeners
    let nextId = 1;

    webview.addEventListener("message", (event) => {
        const message = event.data;
        if (!message || typeof message !== "object") return;
        if (message.kind === "reply") {
            const call = pending.get(message.id);
            if (!call) return;
            pending.delete(message.id);
            if (message.error) {
                const error = new Error(message.error);
                error.code = message.error;
                call.reject(error);
            } else {
                call.resolve(message.result);
            }
        } else if (message.kind === "event" && message.data) {
            // Events carry their type and the stream key they are about.
            for (const listener of listeners.get(message.data.type) || []) {
                try { listener(message.data); } catch (error) { console.error(error); }
            }
        }
    });

    const bridge = {
        info: Object.freeze(info),
        /** Asks the app for something; settles with the reply's result, or fails with its error code. */
        call(type, payload) {
            const id = nextId++;
            return new Promise((resolve, reject) => {
                pending.set(id, { resolve, reject });
                try {
                    webview.postMessage({ kind: "call", id, type, payload: payload ?? {} });
                } catch (error) {
                    pending.delete(id);
                    reject(error);
                }
            });
        },
        /** Listens for one type of event from the app ("studioStatus", "studioClosed"); returns the way to stop. */
        on(type, listener) {
            if (!listeners.has(type)) listeners.set(type, new Set());
            listeners.get(type).add(listener);
            return () => listeners.get(type).delete(listener);
        },
    };
    Object.defineProperty(window, "welderixNative", { value: Object.freeze(bridge), enumerable: true });
})();
