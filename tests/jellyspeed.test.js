const test = require('node:test');
const assert = require('node:assert');
const fs = require('node:fs');
const path = require('node:path');
const vm = require('node:vm');

const source = fs.readFileSync(path.join(__dirname, '../src/web/jellyspeed.js'), 'utf8');
const json = () => new Response('{"a":1}', { headers: { 'content-type': 'application/json' } });

// Runs the real script in a page of its own, whose server answers every request with reply().
function page(reply) {
  const calls = [];
  const listeners = {};
  const window = {
    Response,
    document: { addEventListener: (type, listener) => { listeners[type] = listener; } },
    fetch: async (input, init) => { calls.push(init && init.method); return reply(); },
  };
  window.window = window;
  vm.createContext(window);
  vm.runInContext(source, window);
  return { window, calls, listeners };
}

test('a repeated GET makes one request and both bodies read', async () => {
  const { window, calls } = page(json);
  const first = await window.fetch('/Items/1');
  const second = await window.fetch('/Items/1');
  assert.deepEqual([await first.json(), await second.json()], [{ a: 1 }, { a: 1 }]);
  assert.equal(calls.length, 1);
});

test('a POST empties the cache', async () => {
  const { window, calls } = page(json);
  await window.fetch('/Items/1');
  await window.fetch('/Items/1', { method: 'POST' });
  await window.fetch('/Items/1');
  assert.deepEqual(calls, [undefined, 'POST', undefined]);
});

test('a non-ok response is not kept', async () => {
  const { window, calls } = page(() => new Response('{}', { status: 500, headers: { 'content-type': 'application/json' } }));
  assert.equal((await window.fetch('/Items/1')).status, 500);
  await window.fetch('/Items/1');
  assert.equal(calls.length, 2);
});

test('a pointer over a data-id element prefetches that item for the signed-in user', async () => {
  const { window, listeners } = page(json);
  const asked = [];
  window.ApiClient = {
    getCurrentUserId: () => 'user1',
    getItem: (userId, itemId) => { asked.push([userId, itemId]); return Promise.reject(new Error('offline')); },
  };
  const card = { getAttribute: (name) => (name === 'data-id' ? 'item1' : null) };
  listeners.pointerover({ target: { closest: (selector) => (selector === '[data-id]' ? card : null) } });
  await new Promise((resolve) => setImmediate(resolve));
  assert.deepEqual(asked, [['user1', 'item1']]);
});
