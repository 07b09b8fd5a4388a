// Stand-in for the web view's script engine, used only off Windows: it reads one script a line in
// JSON, runs it in one context for the page and writes back its result as JSON, "null" for undefined
// or for a script that throws, as WebView2 does.
const vm = require('vm');
const page = vm.createContext({ console, setTimeout, clearTimeout, URL, Event, MessageEvent, location: 'about:blank',
  sessionStorage: {}, document: { querySelector: () => null }, chrome: { webview: new EventTarget() } });
page.window = page.top = page;
page.fetch = (address, options) => fetch(new URL(address, page.location), options);
require('readline').createInterface({ input: process.stdin }).on('line', line => {
  let result;
  try { result = JSON.stringify(vm.runInContext(JSON.parse(line), page)); } catch {}
  process.stdout.write((result === undefined ? 'null' : result) + '\n');
});
