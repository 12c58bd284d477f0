# Stand-in for the einops package: ZalreDor's runtime probe only imports it (real Demucs uses it
# inside its network, which the demucs stand-in does not have).
