// The walkers: every inhabitant leaves the spot where it stood, strolls a few metres along the
// street it stands by (or the way it faces, away from any street), waits, strolls back and
// waits again. Where a walker is depends on the clock alone, so any frame can be asked for.

import { nearestLane } from 'city-life-streets.js';

// Actions of the figures (TownStoryAction): walking and waiting.
export const WALK = 1, WAIT = 11;

function finite(value, what) {
    if (typeof value !== 'number' || !Number.isFinite(value)) throw new Error('Invalid resident value: ' + what);
    return value;
}

// One walker per resident. firstModel is the index of the first resident's model: the
// vehicles' models come first.
export function buildCrowd(residents, streets, firstModel) {
    if (!Array.isArray(residents)) throw new Error('Residents must be a list.');
    if (residents.length > 128) throw new Error('Too many residents.');
    return residents.map((resident, index) => {
        const at = resident.Position;
        if (!Array.isArray(at) || at.length !== 3) throw new Error('Invalid resident position.');
        const x = finite(at[0], 'x'), y = finite(at[1], 'y'), z = finite(at[2], 'z');
        const yaw = finite(resident.Yaw, 'yaw');
        const model = resident.Model || {};
        const parts = Number.isInteger(model.Count) && model.Count > 0 ? model.Count : 0;
        // Along the nearest street, in the half the walker already faces; else straight ahead.
        let dx = Math.sin(yaw), dz = Math.cos(yaw);
        const street = nearestLane(streets, x, z);
        if (street !== null) {
            const sx = street.lane.dx, sz = street.lane.dz;
            const facing = dx * sx + dz * sz >= 0 ? 1 : -1;
            dx = sx * facing; dz = sz * facing;
        }
        const length = 6 + index % 5;
        const speed = 1.1 + .1 * (index % 4);
        const firstWait = 1 + .8 * (index % 4), secondWait = 2 + .7 * (index % 3);
        return {
            id: 1000 + index, model: firstModel + index, parts, slot: resident.Slot,
            x, y, z, dx, dz, length, speed, firstWait, secondWait,
            phase: index * .37, pose: null
        };
    });
}

function heading(dx, dz) { return Math.atan2(dx, dz); }

// The walker at a time: position, heading, action, speed and the distance walked so far.
export function walkerAt(walker, time) {
    const walk = walker.length / walker.speed;
    const cycle = walker.firstWait + walk + walker.secondWait + walk;
    const rounds = Math.floor(time / cycle);
    let t = time - rounds * cycle;
    let along, dx = walker.dx, dz = walker.dz, action = WAIT, speed = 0, walked = rounds * 2 * walker.length;
    if (t < walker.firstWait) {
        along = 0;
    } else if ((t -= walker.firstWait) < walk) {
        along = t * walker.speed; action = WALK; speed = walker.speed; walked += along;
    } else if ((t -= walk) < walker.secondWait) {
        along = walker.length; dx = -dx; dz = -dz; walked += walker.length;
    } else {
        t -= walker.secondWait;
        along = walker.length - t * walker.speed; dx = -dx; dz = -dz; action = WALK; speed = walker.speed;
        walked += walker.length + t * walker.speed;
    }
    return {
        x: walker.x + walker.dx * along, y: walker.y, z: walker.z + walker.dz * along,
        hx: dx, hz: dz, yaw: heading(dx, dz), action, speed, walked
    };
}
