#!/bin/sh
# Stand-in for the platform server's sample game: reads the launch variables, unlocks one
# achievement through the SDK route, waits a moment and exits.
curl -fsS -X POST \
  -H "X-AlteTix-Launch-Token: $ALTETIX_LAUNCH_TOKEN" \
  -H "X-AlteTix-Game-Id: $ALTETIX_GAME_ID" \
  "${ALTETIX_API_URL%/}/api/v1/sdk/achievements/first-steps/unlock"
sleep 2
