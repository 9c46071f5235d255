// Blank placeholder for the game's own shader, which is not in this repository.
shader_type spatial;
