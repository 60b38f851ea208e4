// The host object that the window adds to the page, and the helpers both pages share.
const bridge = chrome.webview.hostObjects.bridge;

// Calls the bridge and parses the results that are JSON text.
async function call(name, ...args) {
  const result = await bridge[name](...args);
  if (typeof result === 'string' && /^(\[|\{|null$)/.test(result)) return JSON.parse(result);
  return result;
}

// A JS null reaches a C# string parameter as the text "null"; a missing trailing argument takes its C# default.
const optional = value => value ? [value] : [];

const $ = id => document.getElementById(id);
const esc = s => String(s ?? '').replace(/[&<>"]/g, c => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;' }[c]));

function showAchievements(result) {
  const list = (result && result.NewAchievements) || [];
  if (list.length) alert('実績を獲得しました:\n' + list.map(a => a.Icon + ' ' + a.Title).join('\n'));
}
