// The street simulation: the town's cars and buses drive loops around the streets, brake for
// whatever is in their way, and the walkers stroll. The clock only runs forward; a frame is
// the picture of everything near the focus at one time.

import { buildStreets, loopLength, loopPose } from 'city-life-streets.js';
import { buildCrowd, walkerAt } from 'city-life-crowd.js';
import { collectObstacles, allowedSpeed, BRAKING, LOOK_AHEAD } from 'city-traffic-obstacles.js';

// Seconds of one simulation step, and the longest stretch of time simulated step by step;
// a longer jump moves the traffic along at cruising speed first (each call of the script has
// a bounded budget of work and memory).
export const STEP = 1 / 20;
export const DETAILED = 3;
// Sideways acceleration allowed in a turn (m/s²) and speeding up (m/s²).
const TURN_GRIP = 2, ACCELERATION = 1.5;
// A vehicle held up this long by another vehicle drives on through for a while (so two
// vehicles facing each other never wait for ever).
const PATIENCE = 5, PASSING = 3;
// At most this many actors in a frame.
export const MAXIMUM_ACTORS = 128;

function number(value, what) {
    if (typeof value !== 'number' || !Number.isFinite(value)) throw new Error('Invalid motion value: ' + what);
    return value;
}

// The height of a vehicle model, from the metadata of the model it was taken from.
function vehicleHeight(motion, car) {
    const spots = (motion.VehicleMeta || {})[car.Model.SourceModel] || [];
    for (const spot of spots)
        if (Array.isArray(spot.s) && Math.abs(spot.s[0] / 2 - car.Half) < .05 && Math.abs(spot.s[2] - car.Width) < .05)
            return spot.s[1];
    return null;
}

// Gives each vehicle a lane: first one laid out from its own model, then any lane of its
// kind, then any free lane. A vehicle without a lane stays off the streets.
function placeVehicles(motion, streets) {
    const vehicles = [];
    const cars = motion.Vehicles || [];
    if (!Array.isArray(cars)) throw new Error('Vehicles must be a list.');
    cars.forEach((car, index) => {
        const half = number(car.Half, 'half length'), width = number(car.Width, 'width'), cruise = number(car.Cruise, 'cruise');
        if (half <= 0 || width <= 0 || cruise <= 0) throw new Error('Invalid vehicle size.');
        const kind = car.Bus ? 4 : 0;
        const source = car.Model && car.Model.SourceModel;
        const free = streets.lanes.filter(lane => !lane.taken);
        const lane = free.find(l => l.kind === kind && l.source === source)
            || free.find(l => l.kind === kind) || free[0] || null;
        const parts = car.Model && Number.isInteger(car.Model.Count) ? car.Model.Count : 0;
        const vehicle = {
            id: 2000 + index, model: index, parts, half, width, cruise, bus: !!car.Bus, lane,
            offset: 0, loop: 0, s: 0, speed: 0, travelled: 0, held: 0, passing: 0, y: 0, pose: null, blocked: false
        };
        if (lane !== null) {
            lane.taken = true;
            // Beside the vehicle that stands there, and far enough out to turn.
            vehicle.offset = Math.max(lane.standingWidth * .5 + width * .5 + .6, half * .6, 3);
            vehicle.loop = loopLength(lane, vehicle.offset);
            vehicle.s = lane.half;
            const height = vehicleHeight(motion, car);
            vehicle.y = height === null ? lane.y : lane.y - lane.standingHeight / 2 + height / 2;
            vehicle.pose = loopPose(lane, vehicle.offset, vehicle.s);
        }
        vehicles.push(vehicle);
    });
    return vehicles;
}

export function createSimulation(motion) {
    if (motion === null || typeof motion !== 'object' || motion.Format !== 'funcraft-native-motion-v1')
        throw new Error('Unknown native motion format.');
    const streets = buildStreets(motion);
    const vehicles = placeVehicles(motion, streets);
    const walkers = buildCrowd(motion.Residents || [], streets, vehicles.length);
    return { motion, streets, vehicles, walkers, time: 0, frames: 0, visible: 0, person: null };
}

export function replaceResidents(simulation, residents) {
    simulation.walkers = buildCrowd(residents, simulation.streets, simulation.vehicles.length);
}

// The speed a vehicle aims for where it is on its loop: cruising on the straights, slower in
// the turns, braking in time before the next turn.
function targetSpeed(vehicle) {
    const turn = Math.sqrt(TURN_GRIP * vehicle.offset);
    if (vehicle.pose.turning) return Math.min(vehicle.cruise, turn);
    return Math.min(vehicle.cruise, Math.sqrt(turn * turn + 2 * BRAKING * vehicle.pose.toTurn));
}

// The walkers whose strolls come near a vehicle on the streets, placed at a time: only they can
// stand in the way of traffic.
function walkersNearTraffic(simulation, time) {
    const near = [];
    for (const walker of simulation.walkers) {
        const cx = walker.x + walker.dx * walker.length * .5, cz = walker.z + walker.dz * walker.length * .5;
        for (const vehicle of simulation.vehicles) {
            if (vehicle.pose === null) continue;
            const reach = walker.length * .5 + vehicle.half + LOOK_AHEAD;
            const rx = vehicle.pose.x - cx, rz = vehicle.pose.z - cz;
            if (rx * rx + rz * rz <= reach * reach) { walker.pose = walkerAt(walker, time); near.push(walker); break; }
        }
    }
    return near;
}

function step(simulation, dt) {
    const time = simulation.time + dt;
    const moving = simulation.vehicles.filter(v => v.lane !== null);
    const obstacles = collectObstacles(simulation.vehicles, walkersNearTraffic(simulation, time), simulation.person);
    for (const vehicle of moving) {
        const index = simulation.vehicles.indexOf(vehicle);
        let wanted = targetSpeed(vehicle);
        const ahead = allowedSpeed(vehicle, index, vehicle.passing > 0 ? obstacles.filter(o => o.owner < 0) : obstacles);
        vehicle.blocked = ahead.speed < wanted;
        if (ahead.speed < .05 && ahead.blocker !== null && ahead.blocker.owner >= 0) vehicle.held += dt;
        else vehicle.held = 0;
        if (vehicle.held > PATIENCE) { vehicle.passing = PASSING; vehicle.held = 0; }
        vehicle.passing = Math.max(0, vehicle.passing - dt);
        wanted = Math.min(wanted, ahead.speed);
        vehicle.speed = wanted < vehicle.speed
            ? Math.max(wanted, vehicle.speed - BRAKING * 2 * dt)
            : Math.min(wanted, vehicle.speed + ACCELERATION * dt);
        vehicle.s = (vehicle.s + vehicle.speed * dt) % vehicle.loop;
        vehicle.travelled += vehicle.speed * dt;
        vehicle.pose = loopPose(vehicle.lane, vehicle.offset, vehicle.s);
    }
    simulation.time = time;
}

// Runs the clock forward to a time. person is the player's ground point, or null.
export function advance(simulation, time, person) {
    simulation.person = person;
    let span = time - simulation.time;
    if (span <= 0) return;
    if (span > DETAILED) {
        // Too long to simulate step by step: the traffic moves on at cruising speed.
        const skipped = span - DETAILED;
        for (const vehicle of simulation.vehicles) {
            if (vehicle.lane === null) continue;
            vehicle.s = (vehicle.s + vehicle.cruise * skipped) % vehicle.loop;
            vehicle.travelled += vehicle.cruise * skipped;
            vehicle.pose = loopPose(vehicle.lane, vehicle.offset, vehicle.s);
        }
        simulation.time += skipped;
        span = DETAILED;
    }
    const steps = Math.ceil(span / STEP - 1e-9);
    for (let i = 0; i < steps; i++) {
        const dt = i === steps - 1 ? time - simulation.time : STEP;
        if (dt > 0) step(simulation, dt);
    }
    simulation.time = time;
}

function wrapAngle(angle) {
    angle = angle % (2 * Math.PI);
    if (angle > Math.PI) angle -= 2 * Math.PI;
    if (angle <= -Math.PI) angle += 2 * Math.PI;
    return angle;
}

// The actors near the focus, nearest first: [id, model, x, y, z, yaw, action, phase, walked,
// speed, travelled], with each one's velocity [x, y, z, turn rate].
export function picture(simulation, fx, fz, radius) {
    const found = [];
    for (const vehicle of simulation.vehicles) {
        if (vehicle.pose === null) continue;
        const p = vehicle.pose;
        const distance = Math.hypot(p.x - fx, p.z - fz);
        if (distance > radius) continue;
        const yawRate = p.turning ? vehicle.speed / vehicle.offset : 0;
        found.push({
            distance, parts: vehicle.parts,
            actor: [vehicle.id, vehicle.model, p.x, vehicle.y, p.z, wrapAngle(Math.atan2(p.hx, p.hz)), 0,
                0, vehicle.travelled % 100000, Math.min(vehicle.speed, 20), vehicle.travelled],
            velocity: [p.hx * vehicle.speed, 0, p.hz * vehicle.speed, yawRate]
        });
    }
    for (const walker of simulation.walkers) {
        // A stroll stays within its length of the spot where the walker stood.
        if (Math.hypot(walker.x - fx, walker.z - fz) > radius + walker.length) continue;
        const w = walkerAt(walker, simulation.time);
        const distance = Math.hypot(w.x - fx, w.z - fz);
        if (distance > radius) continue;
        found.push({
            distance, parts: walker.parts,
            actor: [walker.id, walker.model, w.x, w.y, w.z, wrapAngle(w.yaw), w.action,
                walker.phase, w.walked % 100000, w.speed, w.walked],
            velocity: [w.hx * w.speed, 0, w.hz * w.speed, 0]
        });
    }
    found.sort((a, b) => a.distance - b.distance);
    const shown = found.slice(0, MAXIMUM_ACTORS);
    simulation.visible = shown.length;
    simulation.frames++;
    const parts = shown.reduce((sum, item) => sum + item.parts, 0);
    return {
        time: simulation.time,
        actors: shown.map(item => item.actor),
        velocities: shown.map(item => item.velocity),
        parts,
        // The module sees parts, not meshes: each part counts as the twelve triangles of its box.
        triangles: parts * 12
    };
}

export function summary(simulation) {
    return {
        format: 'funcraft-native-city-life-diagnostics-v1',
        time: simulation.time,
        frames: simulation.frames,
        lanes: simulation.streets.lanes.length,
        vehicles: simulation.vehicles.length,
        vehiclesOnStreets: simulation.vehicles.filter(v => v.lane !== null).length,
        vehiclesBlocked: simulation.vehicles.filter(v => v.blocked).length,
        residents: simulation.walkers.length,
        visible: simulation.visible
    };
}
