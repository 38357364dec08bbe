-- The computer driver: full throttle, steering toward the next track part, a power-up used as soon as it is held.

function ON_RACE_START()
	LOG(GET_NAME() .. " starts the race in a " .. GET_VEHICLE())
end

function COMPUTE_AI()
	local target = GET_NEXT_TRACKPART_RELATIVE_POSITION()
	local throttle = 1
	if IS_BEING_RETURNED() then
		throttle = 0
	end
	SET_AI_INPUTS({ x = target.x, y = throttle })
	if HAS_POWERUP() then
		TRIGGER_POWERUP()
	end
end

function ON_COLLISION(isAgainstPlayer, rank)
	if isAgainstPlayer then
		HORN()
	end
end

function ON_FINISH_RACE()
	LOG(GET_NAME() .. " finished " .. GET_RANK())
end
