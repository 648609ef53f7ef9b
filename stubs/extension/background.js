// Plain stand-in for the browser extension: it connects to the native messaging host, sends it one
// command and logs every message that the host sends back.
const port = chrome.runtime.connectNative("native.messaging.host");
port.onMessage.addListener((message) => console.log("From host: " + JSON.stringify(message)));
port.onDisconnect.addListener(() => console.log("Host disconnected: " + chrome.runtime.lastError?.message));
port.postMessage({ id: chrome.runtime.id, command: "Hello" });
