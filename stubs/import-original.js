// STAND-IN for the import tool (code/Tools/import-original.js), for trying and testing the
// launcher on this machine. It reads a cache folder of the original game and moves its summary
// to the account on the server.
//   inspect [DIR]
//   import --origin O --prefix P [--dir D] [--game-root R]   (session token on stdin)
// DIR holds profile.json {playerName, level, vipLevel, heroesCount, animasCount, gems, gold,
// energy}; a non-empty events.pending means the original game still has unwritten events.
'use strict';
const fs = require('fs');
const os = require('os');
const path = require('path');

const say = value => process.stdout.write(JSON.stringify(value) + '\n');
const whole = value => (Number.isInteger(value) ? value : 0);

function inspect(dir) {
  dir = path.resolve(dir || path.join(os.homedir(), 'AppData', 'LocalLow', 'Invokers'));
  const file = path.join(dir, 'profile.json');
  if (!fs.existsSync(file)) return { ok: true, found: false, directory: dir };
  let profile;
  try { profile = JSON.parse(fs.readFileSync(file, 'utf8')); } catch (e) { return { ok: false, code: 'MIGRATE_CACHE_UNREADABLE', directory: dir }; }
  const pending = path.join(dir, 'events.pending');
  const pendingBytes = fs.existsSync(pending) ? fs.statSync(pending).size : 0;
  return {
    ok: true, found: true, directory: dir,
    playerName: typeof profile.playerName === 'string' ? profile.playerName : null,
    level: whole(profile.level), vipLevel: whole(profile.vipLevel), heroesCount: whole(profile.heroesCount), animasCount: whole(profile.animasCount),
    gems: whole(profile.gems), gold: whole(profile.gold), energy: whole(profile.energy),
    needsOriginalClosed: pendingBytes > 0, uncommittedEventsBytes: pendingBytes,
    lastModifiedIso: fs.statSync(file).mtime.toISOString()
  };
}

function option(args, name) { const at = args.indexOf(name); return at >= 0 ? args[at + 1] : undefined; }

async function importOriginal(args) {
  const token = fs.readFileSync(0, 'utf8').split('\n')[0].trim();
  if (!token) return { ok: false, code: 'LOGIN_REQUIRED' };
  const found = inspect(option(args, '--dir'));
  if (!found.ok) return found;
  if (!found.found) return { ok: false, code: 'MIGRATE_NOT_FOUND' };
  if (found.needsOriginalClosed) return { ok: false, code: 'MIGRATE_ORIGINAL_OPEN' };
  const summary = {};
  for (const key of ['playerName', 'level', 'vipLevel', 'heroesCount', 'animasCount', 'gems', 'gold', 'energy']) summary[key] = found[key];
  try {
    const response = await fetch(option(args, '--origin') + option(args, '--prefix') + '/import-original', {
      method: 'POST', redirect: 'error',
      headers: { 'Content-Type': 'application/json', Authorization: 'Bearer ' + token },
      body: JSON.stringify({ summary })
    });
    const answer = await response.json();
    return response.ok ? answer : { ok: false, code: answer.code || 'MIGRATE_HTTP_' + response.status };
  } catch (e) {
    return { ok: false, code: 'MIGRATE_SERVER' };
  }
}

const args = process.argv.slice(2);
if (args[0] === 'inspect') say(inspect(args[1]));
else if (args[0] === 'import') importOriginal(args.slice(1)).then(say);
else say({ ok: false, code: 'MIGRATE_COMMAND' });
