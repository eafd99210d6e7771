// Entry of the native city life (NativeCityLifeRuntime): the town's cast comes in once as
// JSON, then each frame asks where everyone is at a time. Every answer is a JSON string.

import { createSimulation, replaceResidents, advance, picture, summary } from 'city-life-sim.js';

let simulation = null;

function ready() {
    if (simulation === null) throw new Error('The city life is not initialised.');
    return simulation;
}

// The cast (NativeCityLifeCatalog.MotionData as JSON): vehicles, residents, placed sets and
// the vehicles that stand in each set's model.
export function initialize(json) {
    simulation = createSimulation(JSON.parse(String(json)));
}

// The frame at a time around a focus point: the actors within radius of (fx, fz), nearest
// first. (px, pz) is where the player stands when hasPerson is true; traffic stops for it.
export function frame(time, fx, fz, radius, px, pz, hasPerson) {
    const state = ready();
    for (const value of [time, fx, fz, radius, px, pz])
        if (typeof value !== 'number' || !Number.isFinite(value)) throw new Error('Invalid frame request.');
    advance(state, time, hasPerson ? { x: px, z: pz } : null);
    return JSON.stringify(picture(state, fx, fz, radius));
}

// A new list of residents (NativeCityLifeCatalog.ResidentData[] as JSON) in place of the
// walkers; the vehicles and the clock go on.
export function residents(json) {
    replaceResidents(ready(), JSON.parse(String(json)));
}

export function diagnostics() {
    return JSON.stringify(simulation === null ? { format: 'funcraft-native-city-life-diagnostics-v1', initialised: false } : summary(simulation));
}
