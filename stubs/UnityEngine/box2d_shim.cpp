// Part of the UnityEngine stand-in (not Unity): a small C interface over Debian's Box2D 2.4 that
// Physics2D.cs calls. A fixture's user data holds its collider's id times 32 plus its layer.
#include <box2d/box2d.h>
#include <cstdint>

struct LayerFilter : b2ContactFilter {
    uint32_t ignore[32] = {};
    bool ShouldCollide(b2Fixture* a, b2Fixture* b) override {
        return !(ignore[a->GetUserData().pointer & 31] >> (b->GetUserData().pointer & 31) & 1);
    }
};

struct World {
    b2World world{b2Vec2(0.0f, -9.81f)};
    LayerFilter filter;
    World() { world.SetContactFilter(&filter); }
};

struct MaskedRay : b2RayCastCallback {
    uint32_t mask;
    bool hit = false;
    float ReportFixture(b2Fixture* fixture, const b2Vec2&, const b2Vec2&, float fraction) override {
        if (!(mask >> (fixture->GetUserData().pointer & 31) & 1)) return -1.0f;
        hit = true;
        return fraction;
    }
};

extern "C" {
World* s2_world_new() { return new World(); }

void s2_world_ignore(World* w, int a, int b, int ignore) {
    if (ignore) { w->filter.ignore[a] |= 1u << b; w->filter.ignore[b] |= 1u << a; }
    else { w->filter.ignore[a] &= ~(1u << b); w->filter.ignore[b] &= ~(1u << a); }
}

int s2_world_ignored(World* w, int a, int b) { return w->filter.ignore[a] >> b & 1; }

void s2_world_step(World* w, float dt, float gx, float gy, int velocityIterations, int positionIterations) {
    w->world.SetGravity(b2Vec2(gx, gy));
    w->world.Step(dt, velocityIterations, positionIterations);
}

// Writes the collider data of both sides of each touching contact; returns the pair count.
int s2_world_contacts(World* w, intptr_t* pairs, int capacity) {
    int count = 0;
    for (b2Contact* c = w->world.GetContactList(); c && count < capacity; c = c->GetNext()) {
        if (!c->IsTouching() || !c->IsEnabled()) continue;
        pairs[2 * count] = (intptr_t)c->GetFixtureA()->GetUserData().pointer;
        pairs[2 * count + 1] = (intptr_t)c->GetFixtureB()->GetUserData().pointer;
        count++;
    }
    return count;
}

int s2_world_raycast(World* w, float x, float y, float dx, float dy, float distance, uint32_t mask) {
    MaskedRay ray;
    ray.mask = mask;
    if (distance <= 0.0f) return 0;
    w->world.RayCast(&ray, b2Vec2(x, y), b2Vec2(x + dx * distance, y + dy * distance));
    return ray.hit;
}

b2Body* s2_body_new(World* w, int type, float x, float y, float angle) {
    b2BodyDef def;
    def.type = (b2BodyType)type;
    def.position.Set(x, y);
    def.angle = angle;
    return w->world.CreateBody(&def);
}

void s2_body_free(World* w, b2Body* b) { w->world.DestroyBody(b); }

// Type, damping and enabled state; a dynamic body gets the given mass, with the rotational
// inertia of its fixtures scaled to it.
void s2_body_props(b2Body* b, int type, float mass, float linearDamping, float angularDamping, int enabled) {
    b->SetType((b2BodyType)type);
    b->SetLinearDamping(linearDamping);
    b->SetAngularDamping(angularDamping);
    if (type == b2_dynamicBody) {
        b->ResetMassData();
        b2MassData data;
        b->GetMassData(&data);
        if (data.mass > 0.0f && mass > 0.0f) {
            data.I *= mass / data.mass;
            data.mass = mass;
            b->SetMassData(&data);
        }
    }
    b->SetEnabled(enabled != 0);
}

void s2_body_set_pose(b2Body* b, float x, float y, float angle) { b->SetTransform(b2Vec2(x, y), angle); }

void s2_body_set_velocity(b2Body* b, float vx, float vy, float w) {
    b->SetLinearVelocity(b2Vec2(vx, vy));
    b->SetAngularVelocity(w);
}

// x, y, angle, vx, vy, angular velocity.
void s2_body_get(b2Body* b, float* out) {
    const b2Vec2& p = b->GetPosition();
    const b2Vec2& v = b->GetLinearVelocity();
    out[0] = p.x; out[1] = p.y; out[2] = b->GetAngle();
    out[3] = v.x; out[4] = v.y; out[5] = b->GetAngularVelocity();
}

void s2_body_torque(b2Body* b, float torque) { b->ApplyTorque(torque, true); }
void s2_body_wake(b2Body* b) { b->SetAwake(true); }

b2Fixture* s2_fixture_new(b2Body* b, float cx, float cy, float hx, float hy, float angle, float friction,
                          float bounciness, intptr_t data) {
    b2PolygonShape box;
    box.SetAsBox(hx, hy, b2Vec2(cx, cy), angle);
    b2FixtureDef def;
    def.shape = &box;
    def.density = 1.0f;
    def.friction = friction;
    def.restitution = bounciness;
    def.userData.pointer = (uintptr_t)data;
    return b->CreateFixture(&def);
}

void s2_fixture_free(b2Body* b, b2Fixture* f) { b->DestroyFixture(f); }

// a is the connected body, b the joint's own body, so the angle is b's rotation less a's.
b2Joint* s2_joint_new(World* w, b2Body* a, b2Body* b, float ax, float ay, float bx, float by, int collide) {
    b2RevoluteJointDef def;
    def.bodyA = a;
    def.bodyB = b;
    def.localAnchorA.Set(ax, ay);
    def.localAnchorB.Set(bx, by);
    def.referenceAngle = b->GetAngle() - a->GetAngle();
    def.collideConnected = collide != 0;
    return w->world.CreateJoint(&def);
}

void s2_joint_free(World* w, b2Joint* j) { w->world.DestroyJoint(j); }

void s2_joint_set(b2RevoluteJoint* j, int useLimits, float lower, float upper, int useMotor, float speed, float torque) {
    j->EnableLimit(useLimits != 0);
    j->SetLimits(lower, upper);
    j->EnableMotor(useMotor != 0);
    j->SetMotorSpeed(speed);
    j->SetMaxMotorTorque(torque);
}

void s2_joint_get(b2RevoluteJoint* j, float* out) {
    out[0] = j->GetJointAngle();
    out[1] = j->GetJointSpeed();
}
}
