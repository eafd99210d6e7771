// What traffic must not drive into: the other vehicles, the walkers and the player. A vehicle
// looks along its heading; anything in its path brakes it so that it stops a metre short.

// How far ahead a vehicle looks.
export const LOOK_AHEAD = 24;
// Comfortable braking (m/s²) and the gap kept to what stands in the way.
export const BRAKING = 3;
export const KEEP_CLEAR = 1;
// Room a walker or the player takes, as a radius.
const PERSON_RADIUS = .4;

// Everything that can stand in the way this step, as circles on the ground. owner is the index
// of the vehicle a circle belongs to (-1 for people), so a vehicle does not see itself.
export function collectObstacles(vehicles, walkers, person) {
    const obstacles = [];
    for (let i = 0; i < vehicles.length; i++) {
        const v = vehicles[i];
        if (!v.pose) continue;
        // A vehicle is covered by circles along its length.
        const count = Math.max(1, Math.ceil(v.half / (v.width * .5)));
        for (let k = 0; k < count; k++) {
            const along = count === 1 ? 0 : -v.half + v.width * .5 + (2 * v.half - v.width) * k / (count - 1);
            obstacles.push({ x: v.pose.x + v.pose.hx * along, z: v.pose.z + v.pose.hz * along, radius: v.width * .5, owner: i });
        }
    }
    for (const w of walkers) if (w.pose) obstacles.push({ x: w.pose.x, z: w.pose.z, radius: PERSON_RADIUS, owner: -1 });
    if (person) obstacles.push({ x: person.x, z: person.z, radius: PERSON_RADIUS, owner: -1 });
    return obstacles;
}

// The fastest a vehicle may go now without running into anything within its look-ahead, and
// what stops it (or null). The path is the vehicle's width wide, from its nose forward.
export function allowedSpeed(vehicle, index, obstacles) {
    const pose = vehicle.pose;
    let gap = Infinity, blocker = null;
    for (const o of obstacles) {
        if (o.owner === index) continue;
        const rx = o.x - pose.x, rz = o.z - pose.z;
        if (rx * rx + rz * rz > (LOOK_AHEAD + vehicle.half + o.radius) ** 2) continue;
        const ahead = rx * pose.hx + rz * pose.hz;
        const side = -rx * pose.hz + rz * pose.hx;
        if (ahead <= 0 || Math.abs(side) > vehicle.width * .5 + o.radius) continue;
        const free = ahead - vehicle.half - o.radius;
        if (free < gap) { gap = free; blocker = o; }
    }
    if (blocker === null) return { speed: Infinity, blocker: null };
    const room = gap - KEEP_CLEAR;
    return { speed: room <= 0 ? 0 : Math.sqrt(2 * BRAKING * room), blocker };
}
